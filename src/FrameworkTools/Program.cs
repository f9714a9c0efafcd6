/*
 * Starts the FrameworkTools.Web project or runs a command-line task, depending on whether any
 * arguments were given. With no arguments, it runs the web project through `dotnet run` for the
 * current OS and architecture with USE_ELECTRON set. If that run fails, it builds the project and
 * runs it once more. With arguments, it sets up Serilog console logging and a generic host with
 * the shared services registered. Only the single argument "--nuget-update" is handled, by
 * updating packages under the working directory; anything else is reported on standard error.
 */
using CliWrap;
using FrameworkTools.Shared;
using FrameworkTools.Shared.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using System.Reflection;
using System.Runtime.InteropServices;

class Program
{
    static async Task Main(string[] args)
    {
        // The web project is found relative to the running assembly's folder, not the working
        // directory: an assembly in /tools gives /tools/src/FrameworkTools.Web.
        string current_exe_directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        Console.WriteLine(current_exe_directory);
        string target_directory = Path.Combine(current_exe_directory, "src", "FrameworkTools.Web");

        // Maps process architecture and OS to the runtime identifier passed as -r; for example X64
        // on Linux gives "linux-x64". Any other architecture or OS throws before any command
        // starts.
        string runtime_identifier = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.Arm64 when RuntimeInformation.IsOSPlatform(OSPlatform.Windows) => "win-arm64",
            Architecture.Arm64 when RuntimeInformation.IsOSPlatform(OSPlatform.Linux) => "linux-arm64",
            Architecture.Arm64 when RuntimeInformation.IsOSPlatform(OSPlatform.OSX) => "osx-arm64",
            Architecture.X64 when RuntimeInformation.IsOSPlatform(OSPlatform.Windows) => "win-x64",
            Architecture.X64 when RuntimeInformation.IsOSPlatform(OSPlatform.Linux) => "linux-x64",
            Architecture.X64 when RuntimeInformation.IsOSPlatform(OSPlatform.OSX) => "osx-x64",
            _ => throw new Exception($"Unsupported runtime architecture: {RuntimeInformation.ProcessArchitecture}")
        };

        if (args.Length == 0)
        {
            Command command = Cli.Wrap("dotnet")
                .WithArguments(["run", "FrameworkTools.Web.csproj", "-r", runtime_identifier])
                .WithWorkingDirectory(target_directory)
                .WithEnvironmentVariables(new Dictionary<string, string>
                {
                    ["USE_ELECTRON"] = "true"
                });
            // Validation is off, so a non-zero exit code returns a result instead of throwing,
            // which lets the IsSuccess check choose the build-and-retry path; only standard output
            // is echoed.
            Command run_command = command
                .WithStandardOutputPipe(PipeTarget.ToDelegate(Console.WriteLine))
                .WithValidation(CommandResultValidation.None);
            var run_command_result = await run_command.ExecuteAsync();
            if (!run_command_result.IsSuccess)
            {
                Command build_command = Cli.Wrap("dotnet")
                    .WithArguments(["build", "FrameworkTools.Web.csproj", "-r", runtime_identifier])
                    .WithWorkingDirectory(target_directory)
                    .WithStandardOutputPipe(PipeTarget.ToDelegate(Console.WriteLine))
                    .WithValidation(CommandResultValidation.None);
                // The build result is not checked, so the second run starts whether or not the
                // build succeeded.
                await build_command.ExecuteAsync();

                // The retry is built again with the same arguments and USE_ELECTRON, and its
                // result is not inspected.
                run_command = Cli.Wrap("dotnet")
                    .WithArguments(["run", "FrameworkTools.Web.csproj", "-r", runtime_identifier])
                    .WithWorkingDirectory(target_directory)
                    .WithEnvironmentVariables(new Dictionary<string, string>
                    {
                        ["USE_ELECTRON"] = "true"
                    })
                    .WithStandardOutputPipe(PipeTarget.ToDelegate(Console.WriteLine))
                    .WithValidation(CommandResultValidation.None);
                await run_command.ExecuteAsync();
            }
        }
        else
        {
            // This bootstrap logger covers logging before the host exists; AddSerilog with
            // preserveStaticLogger false then replaces it with the logger configured from
            // services.
            Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Information)
            .Enrich.FromLogContext()
            .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Information, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", theme: AnsiConsoleTheme.Code)
            .CreateBootstrapLogger();

            var builder = Host.CreateApplicationBuilder(args);
            // These sources are added after the builder's defaults, and later configuration
            // sources take precedence over earlier ones.
            builder.Configuration.AddEnvironmentVariables();
            builder.Configuration.AddCommandLine(args);
            builder.Services.AddSerilog((services, lc) => lc
                .ReadFrom.Services(services)
                .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Information, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", theme: AnsiConsoleTheme.Code)
                .Enrich.FromLogContext(), preserveStaticLogger: false);

            builder.Services.AddFrameworkToolsShared();

            var host = builder.Build();

            // Only an exact single argument matches, so "--nuget-update" followed by anything else
            // falls through to the unknown-command message.
            if (args is not null && args.Length == 1 && args[0] == "--nuget-update")
            {
                var nuget_updater = host.Services.GetRequiredService<NugetPackageUpdater>();
                await nuget_updater.UpdateAllPackagesAsync(Directory.GetCurrentDirectory(), CancellationToken.None);
            }
            else
            {
                Console.Error.WriteLine($"Unknown command: {string.Join(" ", args)}");
            }
        }
    }
}
