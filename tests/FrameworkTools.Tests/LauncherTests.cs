/*
 * Runs the built launcher as a separate process in fresh temporary folders. Checks its exit code,
 * output and written files for the package-update command, for unrecognised arguments and for the
 * no-argument desktop mode.
 */
using CliWrap.Buffered;

namespace FrameworkTools.Tests;

public class LauncherTests
{
  [Fact]
  public async Task NugetUpdate_PinsNewestSameMajorStableVersions_AndAddsSolutionItemOnce()
  {
    string folder = NugetPackageUpdaterTests.NewSolution("Microsoft Visual Studio Solution File, Format Version 12.00\nGlobal\nEndGlobal\n");

    // Running the update twice checks that the second run adds no second solution item line. Alpha
    // moves from 8.0.1 to 8.0.3, passing over the 8.1.0-beta prerelease and the 9.0.0 major, and
    // unpinned Beta gets 2.0.0.
    await TestFiles.RunLauncherAsync(folder, ["--nuget-update"]);
    BufferedCommandResult result = await TestFiles.RunLauncherAsync(folder, ["--nuget-update"]);

    Assert.Equal(0, result.ExitCode);
    string props = File.ReadAllText(Path.Combine(folder, "Directory.Packages.props"));
    Assert.Contains("<PackageVersion Include=\"Alpha\" Version=\"8.0.3\" />", props);
    Assert.Contains("<PackageVersion Include=\"Beta\" Version=\"2.0.0\" />", props);
    string[] sln_lines = File.ReadAllLines(Path.Combine(folder, "Test.sln"));
    Assert.Single(sln_lines, o => o.Contains("Directory.Packages.props = Directory.Packages.props"));
  }

  [Fact]
  public async Task NugetUpdate_WithoutSolution_LogsAndWritesNothing()
  {
    string folder = TestFiles.NewFolder();

    BufferedCommandResult result = await TestFiles.RunLauncherAsync(folder, ["--nuget-update"]);

    Assert.Contains("No solution file found", result.StandardOutput);
    // Nothing may be created, not even a props file, when the folder holds no solution.
    Assert.Empty(Directory.GetFileSystemEntries(folder));
  }

  [Theory]
  [InlineData("--nuget-update", "extra")]
  [InlineData("--update")]
  public async Task OtherArguments_PrintUnknownCommand(params string[] args)
  {
    BufferedCommandResult result = await TestFiles.RunLauncherAsync(TestFiles.NewFolder(), args);

    Assert.Contains($"Unknown command: {string.Join(" ", args)}", result.StandardError);
  }

  [Fact]
  public async Task NoArguments_ShowsWebAppInDesktopShell_AndEnds()
  {
    // Putting the repository's stubs folder first on PATH decides which electron runs, and port 0
    // lets the system pick a free port.
    BufferedCommandResult result = await TestFiles.RunLauncherAsync(TestFiles.NewFolder(), [], new()
    {
      ["PATH"] = Path.Combine(TestFiles.RepositoryRoot, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
      ["ASPNETCORE_URLS"] = "http://127.0.0.1:0",
    });

    // The markup can only reach the launcher's output through the electron process, whose standard
    // output the launcher echoes line by line.
    Assert.Contains("<form method=\"get\"><input name=\"folder\"", result.StandardOutput);
  }
}
