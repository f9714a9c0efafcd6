/*
 * Shared helpers for the tests: they locate the repository root, create uniquely named temporary
 * folders and write files along with their parent folders. They also build minimal package files
 * for a folder feed and run the built launcher without throwing on failure.
 */
using System.IO.Compression;
using CliWrap;
using CliWrap.Buffered;

namespace FrameworkTools.Tests;

static class TestFiles
{
  public static string RepositoryRoot { get; } = FindRepositoryRoot();

  static string FindRepositoryRoot()
  {
    string folder = AppContext.BaseDirectory;
    // Walks up from the test binaries' folder, one parent per pass, until it reaches the folder
    // holding FrameworkTools.sln.
    while (!File.Exists(Path.Combine(folder, "FrameworkTools.sln")))
    {
      folder = Path.GetDirectoryName(folder)!;
    }
    return folder;
  }

  public static string NewFolder()
  {
    // The GUID's N format is 32 hex digits without hyphens, so each call gets a new folder.
    return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "frameworktools-" + Guid.NewGuid().ToString("N"))).FullName;
  }

  public static void Write(string folder, string relative_path, string content)
  {
    string path = Path.Combine(folder, relative_path);
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path, content);
  }

  /// <summary>
  /// A .nupkg holding only its .nuspec, enough for a local folder feed to list it.
  /// </summary>
  public static void WritePackage(string feed, string id, string version)
  {
    Directory.CreateDirectory(feed);
    using ZipArchive zip = ZipFile.Open(Path.Combine(feed, $"{id}.{version}.nupkg"), ZipArchiveMode.Create);
    using StreamWriter writer = new(zip.CreateEntry($"{id}.nuspec").Open());
    writer.Write($"<?xml version=\"1.0\"?><package><metadata><id>{id}</id><version>{version}</version><authors>test</authors><description>test</description></metadata></package>");
  }

  /// <summary>
  /// Runs the launcher as a user does, from the repository root where it is built.
  /// </summary>
  public static Task<BufferedCommandResult> RunLauncherAsync(string working_directory, string[] args, Dictionary<string, string?>? environment = null)
  {
    return Cli.Wrap(Path.Combine(RepositoryRoot, "FrameworkTools"))
        .WithArguments(args)
        .WithWorkingDirectory(working_directory)
        .WithEnvironmentVariables(environment ?? [])
        .WithValidation(CommandResultValidation.None)
        .ExecuteBufferedAsync(new CancellationTokenSource(TimeSpan.FromMinutes(10)).Token);
  }
}
