/*
 * Finds every project under a folder by its .project/config.json. It builds a ProjectModel with
 * one ModuleModel per configured module, loads each module's files, and passes each finished
 * project to a callback. ScanAsync reads the config and creates all modules first, then calls
 * LoadFilesAsync for each one in turn, and only then awaits the callback, so projects are handled
 * one at a time in enumeration order. LoadFilesAsync walks the module folder and drops build and
 * IDE folders, excluded prefixes and unlisted extensions. It records each kept file as text,
 * binary or link, replacing variable values with their names in text paths, text content and link
 * targets.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using FrameworkTools.Shared.Config;
using FrameworkTools.Shared.Models;
using Microsoft.Extensions.Logging;

namespace FrameworkTools.Shared.Services;

public class ProjectScanner(ILogger<ProjectScanner> logger)
{
  /// <summary>
  /// Each entry is matched with a case-sensitive EndsWith on the whole relative path, so an entry
  /// without a dot, such as Makefile, matches any name ending in it. For non-links this list is
  /// checked before the binary one.
  /// </summary>
  private static readonly string[] allowed_text_extensions = [
      ".cs",
      ".razor",
      ".scss",
      ".css",
      ".css.map",
      ".json",
      ".csproj",
      ".sln",
      ".js",
      ".js.map",
      ".md",
      ".editorconfig",
      ".json",
      ".ps1",
      ".yml",
      ".targets",
      ".props",
      ".sh",
      ".resx",
      ".conf",
      ".t4",
      ".json",
      ".proto",
      ".txt",
      ".cpp",
      ".c",
      ".h",
      ".hpp",
      ".hxx",
      ".cc",
      ".cxx",
      ".hh",
      ".hxx",
      ".hh",
      ".inl",
      "Dockerfile",
      "Makefile",
      ".gitignore",
      ".service",
      ".DotSettings",
    ];

  /// <summary>
  /// Only files that match this list and not the text list are read as bytes.
  /// </summary>
  private static readonly string[] allowed_binary_extensions = [
      ".eot",
      ".otf",
      ".svg",
      ".ttf",
      ".woff",
      ".woff2",
      ".snk",
      ".rtf",
      ".png",
      ".jpg",
      ".jpeg",
      ".ttf",
      ".crt",
      ".ico",
      ".example",
      ".pfs",
      ".keep",
    ];

  private static readonly byte[] utf8_preamble = Encoding.UTF8.GetPreamble();

  /// <summary>
  /// handle_found_async is awaited for each project before the next config file is read, so a slow
  /// handler delays the rest of the scan.
  /// </summary>
  public async Task ScanAsync(
      string scan_path,
      Func<ProjectModel, Task> handle_found_async)
  {
    logger.LogInformation("Scanning for projects in {ScanRoot}", scan_path);

    scan_path = Path.GetFullPath(scan_path);

    // Keeps only config.json files whose direct parent folder is named .project, at any depth; the
    // sequence is lazy, so folders are walked as the loop advances.
    IEnumerable<string> config_files = Directory
        .EnumerateFiles(
            scan_path,
            "config.json",
            SearchOption.AllDirectories)
        .Where(o => Path.GetFileName(Path.GetDirectoryName(o)) == ".project");

    foreach (string config_file in config_files)
    {
      logger.LogInformation("Found config file: {ConfigFile}", config_file);

      // Goes two levels up from the file: /repo/app/.project/config.json gives the project root
      // /repo/app.
      string project_root_absolute_path = Path
          .GetDirectoryName(Path.GetDirectoryName(config_file))!;

      // Default options are used, so JSON property names must match the JsonPropertyName values
      // exactly. A literal null document yields null, and the ! below then fails with
      // NullReferenceException.
      ProjectRootConfig? project_root_config = JsonSerializer
          .Deserialize<ProjectRootConfig>(await File.ReadAllTextAsync(config_file));

      ProjectModel project_model = new()
      {
        AbsolutePath = project_root_absolute_path,
        IsFramework = project_root_config!.IsFramework,
        Modules = [],
        Variables = project_root_config.Variables,
      };

      // The module's Variables and Exclude are the config's own instances, not copies.
      // AbsolutePath comes from Path.Combine, which returns RelativePath unchanged when it is
      // rooted.
      foreach (ModuleConfig module_config in project_root_config.Modules)
      {
        ModuleModel module_model = new()
        {
          Name = module_config.Name,
          RelativePath = module_config.RelativePath,
          AbsolutePath = Path.Combine(project_root_absolute_path, module_config.RelativePath),
          Variables = module_config.Variables,
          Exclude = module_config.Exclude,
          ModuleFiles = [],
        };

        project_model.Modules.Add(module_model);
      }

      // All modules are added before any files load, so the project's module list is complete
      // while each LoadFilesAsync runs; modules load one after another.
      foreach (ModuleModel module_model in project_model.Modules)
      {
        await LoadFilesAsync(project_model, module_model);
      }

      logger.LogInformation(
          "Found project {ProjectRoot}", project_root_absolute_path);

      await handle_found_async(project_model);
    }

    logger.LogInformation(
        "Finished scanning for projects in {ScanRoot}", scan_path);
  }

  /// <summary>
  /// Replaces module_model.ModuleFiles with a fresh list built from every file under AbsolutePath,
  /// recursively. The list is assigned only at the end, so a failure part way through leaves the
  /// old list in place.
  /// </summary>
  public async Task LoadFilesAsync(
      ProjectModel project_model,
      ModuleModel module_model)
  {
    List<ModuleFileModel> module_files = [];

    string[] absolute_paths = Directory.GetFiles(
        module_model.AbsolutePath,
        "*.*",
        SearchOption.AllDirectories);

    foreach (string absolute_path in absolute_paths)
    {
      // Keeps the slice below in range; it relies on AbsolutePath being the exact prefix that
      // GetFiles returns.
      if (!absolute_path.StartsWith(module_model.AbsolutePath))
      {
        continue;
      }

      // With module path "/p/app" and file "/p/app/src/a.cs", this leaves "/src/a.cs", so the
      // checks below see only the folders inside the module; the trim gives "src/a.cs".
      string relative_path = absolute_path[module_model.AbsolutePath.Length..];

      // Each pattern has a slash on both sides, so it matches only a whole folder name at any
      // depth: /build/x.cs and /src/build/x.cs are skipped, but /src/builder/x.cs is kept.
      if (relative_path.Contains("/bin/Debug/"))
      {
        continue;
      }

      if (relative_path.Contains("/bin/Release/"))
      {
        continue;
      }

      if (relative_path.Contains("/obj/Debug/"))
      {
        continue;
      }

      if (relative_path.Contains("/obj/Release/"))
      {
        continue;
      }

      if (relative_path.Contains("/.vs/"))
      {
        continue;
      }

      if (relative_path.Contains("/.idea/"))
      {
        continue;
      }

      if (relative_path.Contains("/build/"))
      {
        continue;
      }

      if (relative_path.Contains("/global-packages/"))
      {
        continue;
      }

      // Removing the leading slash only after the folder checks keeps a top-level folder matchable
      // above, and gives the form that Exclude prefixes are compared with.
      relative_path = relative_path.TrimStart('/');

      FileInfo file = new(absolute_path);

      // LinkTarget is null for a regular file, which selects the branch below; the link's own
      // name, not its target, decides whether it is kept.
      string? link_target = file.LinkTarget;
      UnixFileMode unix_file_mode = file.UnixFileMode;

      bool has_allowed_text_extension = allowed_text_extensions
          .Any(o => relative_path.EndsWith(o));

      bool has_allowed_binary_extension = allowed_binary_extensions
          .Any(o => relative_path.EndsWith(o));

      // This is a plain string prefix test on the trimmed path, taken before variable replacement:
      // with an Exclude entry docs, both docs/a.md and docs2/b.md are dropped.
      bool is_excluded = module_model.Exclude
          .Any(o => relative_path.StartsWith(o));

      bool has_any_allowed_extension = has_allowed_text_extension || has_allowed_binary_extension;

      if (link_target is not null)
      {
        if (has_any_allowed_extension && !is_excluded)
        {
          // GetLastWriteTimeUtc gives a UTC DateTime, which converts to a DateTimeOffset with zero
          // offset.
          DateTimeOffset timestamp = File.GetLastWriteTimeUtc(absolute_path);

          // Each value is replaced by its variable name in enumeration order, so overlapping
          // values depend on that order. With APP mapped to MyApp, src/MyApp/a.cs becomes
          // src/APP/a.cs. An empty value makes string.Replace throw ArgumentException.
          foreach ((string variable, string value) in module_model.Variables)
          {
            relative_path = relative_path.Replace(value, variable);
            link_target = link_target.Replace(value, variable);
          }

          module_files.Add(new ModuleFileModel
          {
            FileType = ModuleFileType.SymbolicLink,
            RelativePath = relative_path,
            AbsolutePath = absolute_path,
            ContentText = string.Empty,
            ContentBytes = [],
            LinkTarget = link_target,
            Timestamp = timestamp,
            UnixFileMode = unix_file_mode,
          });
        }
      }
      else
      {
        if (has_allowed_text_extension && !is_excluded)
        {
          // ReadAllTextAsync decodes by byte-order mark and defaults to UTF-8, so ContentText
          // holds no BOM.
          string content = await File.ReadAllTextAsync(absolute_path);

          DateTimeOffset timestamp = File.GetLastWriteTimeUtc(absolute_path);

          // Applies the same replacement as for links, here to the path and the whole file text.
          foreach ((string variable, string value) in module_model.Variables)
          {
            relative_path = relative_path.Replace(value, variable);
            content = content.Replace(value, variable);
          }

          module_files.Add(new ModuleFileModel
          {
            FileType = ModuleFileType.TextFile,
            RelativePath = relative_path,
            AbsolutePath = absolute_path,
            ContentText = content,
            ContentBytes = [],
            LinkTarget = string.Empty,
            Timestamp = timestamp,
            UnixFileMode = unix_file_mode,
          });
        }
        else if (has_allowed_binary_extension && !is_excluded)
        {
          // Binary files keep their real path and bytes; no variable replacement happens for them.
          byte[] content = await File.ReadAllBytesAsync(absolute_path);
          DateTimeOffset timestamp = File.GetLastWriteTimeUtc(absolute_path);

          module_files.Add(new ModuleFileModel
          {
            FileType = ModuleFileType.BinaryFile,
            RelativePath = relative_path,
            AbsolutePath = absolute_path,
            ContentText = string.Empty,
            ContentBytes = content,
            LinkTarget = string.Empty,
            Timestamp = timestamp,
            UnixFileMode = unix_file_mode,
          });
        }
      }
    }

    // Files that match neither list, or are excluded, leave no entry at all.
    module_model.ModuleFiles = module_files;
  }
}
