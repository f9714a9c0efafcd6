/*
 * Brings the NuGet package pins for a solution folder up to date under central package management.
 * UpdateAllPackagesAsync drives the run. It merges the versions already pinned in
 * Directory.Packages.props with every PackageReference id found in the project files, and asks the
 * configured feeds for each id's published versions. It then writes the chosen versions back by
 * editing Directory.Packages.props line by line as text, and makes sure each solution lists that
 * file as a solution item. The feed lookup runs eight packages at a time and gathers results in a
 * dictionary guarded by a lock.
 */
using Microsoft.Extensions.Logging;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using System.Xml;

namespace FrameworkTools.Shared.Services;

public class NugetPackageUpdater
{
  private readonly ILogger<NugetPackageUpdater> logger;
  /// <summary>
  /// Handed to the NuGet client's metadata calls as their logger, apart from the logger used for
  /// this class's own messages.
  /// </summary>
  private readonly NugetLogger nuget_logger;

  public NugetPackageUpdater(ILogger<NugetPackageUpdater> logger, NugetLogger nuget_logger)
  {
    this.logger = logger;
    this.nuget_logger = nuget_logger;
  }

  /// <summary>
  /// Needs at least one .sln directly in solution_directory, while project files are searched in
  /// all subdirectories, skipping paths containing _OriginalFiles; with either missing it returns
  /// having changed nothing.
  /// </summary>
  public async Task UpdateAllPackagesAsync(string solution_directory, CancellationToken stopping_token)
  {
    var solution_files = Directory.GetFiles(solution_directory, "*.sln", SearchOption.TopDirectoryOnly);
    if (solution_files.Length == 0)
    {
      logger.LogError("No solution file found in directory {solution_directory}", solution_directory);
      return;
    }

    logger.LogInformation("Solution directory: {solution_directory}", solution_directory);

    var csproj_files = Directory.GetFiles(solution_directory, "*.csproj", SearchOption.AllDirectories).Where(o => o.Contains("_OriginalFiles") == false).ToArray();
    var project_names = csproj_files.Select(Path.GetFileNameWithoutExtension).OfType<string>().ToArray();
    logger.LogInformation("Found {project_count} projects in solution directory {solution_directory}", project_names.Length, solution_directory);

    if (project_names.Length == 0)
      return;

    logger.LogInformation("Updating packages for projects: {project_names}", string.Join(", ", project_names));

    var existing_package_versions = ReadPackageVersions(solution_directory);

    var used_packages = new HashSet<string>();
    foreach (var package_id in csproj_files.SelectMany(ReadPackageIdsFromProjectFile))
      used_packages.Add(package_id);

    // Ids new to central management get an empty version, which the lookup treats as 0.0.0. The
    // filter runs as each id is reached, so an id differing only in case from one just added finds
    // it in the case-insensitive dictionary and is skipped instead of throwing.
    foreach (var used_package in used_packages.Where(used_package => !existing_package_versions.ContainsKey(used_package)))
    {
      existing_package_versions.Add(used_package, string.Empty);
    }

    // Waits synchronously; stopping_token only goes to Task.Run, and the lookup itself uses
    // CancellationToken.None, so it is not stopped once started.
    var newer_package_versions = Task.Run(async () => await GetNewerPackageVersionsAsync(solution_directory, existing_package_versions).ConfigureAwait(false), stopping_token).Result;
    UpdatePackageVersions(solution_directory, newer_package_versions);

    // Runs last because it only touches solutions whose folder already has
    // Directory.Packages.props, which UpdatePackageVersions creates when absent.
    EnsureDirectoryPackagePropsIsInSolutionItems(solution_files);
  }

  /// <summary>
  /// Ids compare case-insensitively; a missing file gives an empty map, entries lacking Include or
  /// Version are skipped, and a repeated id keeps its last version.
  /// </summary>
  private Dictionary<string, string> ReadPackageVersions(string solution_directory)
  {
    var path = Path.Combine(solution_directory, "Directory.Packages.props");
    if (!File.Exists(path))
      return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    using var xml_reader = XmlReader.Create(path);
    var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    while (xml_reader.ReadToFollowing("PackageVersion"))
    {
      var include = xml_reader.GetAttribute("Include");
      var version = xml_reader.GetAttribute("Version");
      if (!string.IsNullOrEmpty(include) && !string.IsNullOrEmpty(version))
      {
        result[include] = version;
      }
    }
    return result;
  }

  private void UpdatePackageVersions(string solution_directory, Dictionary<string, string> package_versions)
  {
    var path = Path.Combine(solution_directory, "Directory.Packages.props");
    // A missing file, or one with no PackageVersion text, is replaced whole by a template that
    // turns on central management and transitive pinning, adds NU1507 to NoWarn and holds an empty
    // ItemGroup for the inserts below.
    if (!File.Exists(path) || File.ReadAllText(path).Contains("PackageVersion") == false)
    {
      File.WriteAllText(path, "<Project>\n  <PropertyGroup>\n    <ManagePackageVersionsCentrally>true</ManagePackageVersionsCentrally>\n    <CentralPackageTransitivePinningEnabled>true</CentralPackageTransitivePinningEnabled>\n    <NoWarn>$(NoWarn);NU1507</NoWarn>\n  </PropertyGroup>\n  <ItemGroup>\n  </ItemGroup>\n</Project>");
    }

    var lines = File.ReadAllLines(path).ToList();
    foreach (var (package_id, latest_version) in package_versions)
    {
      // The match includes the closing quote, so Foo does not hit Foo.Bar, and the last matching
      // line wins. That whole line is replaced, keeping only its leading spaces (tabs are not
      // counted), so other attributes or content on it are dropped.
      var existing_entry = lines.FindLastIndex(o => o.IndexOf($"<PackageVersion Include=\"{package_id}\"", StringComparison.OrdinalIgnoreCase) >= 0);
      if (existing_entry >= 0)
      {
        var new_entry = new string(' ', lines[existing_entry].TakeWhile(o => o == ' ').Count()) + $"<PackageVersion Include=\"{package_id}\" Version=\"{latest_version}\" />";
        lines[existing_entry] = new_entry;
        continue;
      }

      // An id without an entry goes just before the last </ItemGroup> line, two spaces deeper than
      // it; with no such line the id is left out of the file.
      var item_group = lines.FindLastIndex(o => o.IndexOf("</ItemGroup>", StringComparison.OrdinalIgnoreCase) >= 0);
      if (item_group >= 0)
      {
        var new_entry = new string(' ', lines[item_group].TakeWhile(o => o == ' ').Count() + 2) + $"<PackageVersion Include=\"{package_id}\" Version=\"{latest_version}\" />";
        lines.Insert(item_group, new_entry);
        continue;
      }
    }

    File.WriteAllLines(path, lines);
  }

  private async Task<Dictionary<string, string>> GetNewerPackageVersionsAsync(string solution_directory, Dictionary<string, string> existing_package_versions)
  {
    var cancellation_token = CancellationToken.None;
    // No cache is used, so every query goes to the feeds fresh.
    var cache = new SourceCacheContext
    {
      DirectDownload = true,
      NoCache = true
    };
    // Sources come from the NuGet config files that apply to solution_directory plus machine-wide
    // settings; nuget.org's v3 feed is used only when that list is empty.
    var settings = Settings.LoadDefaultSettings(solution_directory, null, new XPlatMachineWideSetting());
    var source_repository = Repository.Factory.GetCoreV3("https://api.nuget.org/v3/index.json");
    var source_repository_provider = new SourceRepositoryProvider(new PackageSourceProvider(settings), Repository.Provider.GetCoreV3());

    var loaded_data_lock = new object();
    var loaded_data = new Dictionary<string, IPackageSearchMetadata[]>(StringComparer.OrdinalIgnoreCase);
    var source_repositories = source_repository_provider
      .GetRepositories()
      .DefaultIfEmpty(source_repository)
      .OrderBy(o =>
      {
        // Local feeds come first, then other remote feeds, then any source whose URL contains
        // nuget.org, so an earlier source's answer wins.
        return o.PackageSource.IsLocal ? 1 : o.PackageSource.Source.Contains("nuget.org") ? 3 : 2;
      })
      .ToArray();

    foreach (var repository in source_repositories)
    {
      this.logger.LogInformation("Source repository: {@package_source}", new
      {
        repository.PackageSource.Name,
        repository.PackageSource.Source,
        repository.PackageSource.IsEnabled,
        repository.PackageSource.IsLocal,
        repository.PackageSource.IsHttp,
        repository.PackageSource.IsHttps,
        repository.PackageSource.IsOfficial,
        repository.PackageSource.IsMachineWide,
        repository.PackageSource.IsPersistable,
        repository.PackageSource.Credentials?.IsPasswordClearText,
        repository.PackageSource.Credentials?.Username
      });
    }

    // Asks each source in order and stops at the first that returns any listed, non-prerelease
    // versions; a failing source is logged and the next tried. If none answer, an empty array is
    // stored and the package gets no result entry. The lock is needed because up to eight of these
    // run at once.
    async Task LoadPackageInfoAsync(string package_id)
    {
      List<IPackageSearchMetadata> packages = new List<IPackageSearchMetadata>();
      foreach (var repository in source_repositories)
      {
        try
        {
          var resource = await repository.GetResourceAsync<PackageMetadataResource>(cancellation_token);
          var metadata = (await resource.GetMetadataAsync(package_id, false, false, cache, this.nuget_logger, cancellation_token)).ToArray();
          packages.AddRange(metadata);
          if (metadata.Length > 0)
          {
            logger.LogInformation("Loaded package metadata for {package_id} from {Source}", package_id, repository.PackageSource.Source);
            break;
          }
        }
        catch (Exception ex)
        {
          logger.LogWarning("Failed to load package metadata for {package_id}: {Message}", package_id, ex.Message);
        }
      }

      lock (loaded_data_lock)
      {
        loaded_data[package_id] = [.. packages];
      }
    }

    // Ids go in batches of eight, each finished before the next starts: 20 ids run as 8, 8 and 4.
    var load_package_infos_queue = existing_package_versions.Keys.ToList();
    while (load_package_infos_queue.Count > 0)
    {
      var batch = load_package_infos_queue.Take(8).ToArray();
      load_package_infos_queue.RemoveRange(0, batch.Length);
      await Task.WhenAll([.. batch.Select(LoadPackageInfoAsync)]);
    }

    var newer_package_versions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    foreach (var package_id in existing_package_versions.Keys)
    {
      var current_version_raw = existing_package_versions[package_id];
      // A pin that is an MSBuild property or a version range names no single version, so it is
      // left as it is.
      if (!string.IsNullOrEmpty(current_version_raw) && !NuGetVersion.TryParse(current_version_raw, out _))
        continue;
      var current_version = !string.IsNullOrEmpty(current_version_raw) ? NuGetVersion.Parse(current_version_raw) : new NuGetVersion(0, 0, 0);
      var packages = loaded_data.TryGetValue(package_id, out var meta) ? meta : [];
      // Versions are walked in ascending order, and a newer one is taken only with the same major
      // unless the current major is 0, so the last taken is the highest allowed. Pinned 2.1.0 with
      // 2.3.0 and 3.0.0 published gives 2.3.0, while 0.9.0 can move to 1.2.0.
      foreach (var package in packages.OrderBy(o => o.Identity.Version))
      {
        if (package.Identity.Version > current_version && (current_version.Major == 0 || current_version.Major == package.Identity.Version.Major))
        {
          logger.LogInformation("Found newer version {version} of {package_id}", package.Identity.Version, package_id);
          newer_package_versions[package.Identity.Id] = package.Identity.Version.ToString();
          continue;
        }

        // An older, equal or other-major version keeps the current pin, and TryAdd never undoes a
        // version already taken; unchanged entries are still rewritten later. Keys take the feed's
        // casing of the id, which the case-insensitive lookups still match.
        newer_package_versions.TryAdd(package.Identity.Id, existing_package_versions[package.Identity.Id]);
      }
    }

    // Only pins that actually change are logged.
    foreach (var package_id in newer_package_versions.Keys)
    {
      if (newer_package_versions[package_id] == existing_package_versions[package_id])
        continue;

      logger.LogWarning("Upgrade {package_id} from {current_version} to {newer_version}", package_id, existing_package_versions[package_id], newer_package_versions[package_id]);
    }

    return newer_package_versions;
  }

  private void EnsureDirectoryPackagePropsIsInSolutionItems(string[] solution_files)
  {
    foreach (var solution_file in solution_files)
    {
      var dir = Path.GetDirectoryName(solution_file)!;
      var path = Path.Combine(dir, "Directory.Packages.props");
      if (!File.Exists(path))
      {
        continue;
      }

      var sln_lines = File.ReadAllLines(solution_file).ToList();
      // Solutions whose folder has no props file, or which already list it, are left alone.
      if (sln_lines.All(o => !o.Contains("Directory.Packages.props = Directory.Packages.props")))
      {
        // When a Solution Items folder exists and the next line opens its item section, the entry
        // goes right after that header; at least three lines must follow the folder line.
        var solution_section = sln_lines.FindIndex(o => o.Contains("Solution Items"));
        if (solution_section >= 0 && solution_section + 3 < sln_lines.Count)
        {
          if (sln_lines[solution_section + 1].Contains("ProjectSection(SolutionItems) = preProject"))
          {
            sln_lines.Insert(solution_section + 2, "    Directory.Packages.props = Directory.Packages.props");
            File.WriteAllLines(solution_file, sln_lines);
            continue;
          }
        }

        // Otherwise a new Solution Items folder holding only the props file goes before the Global
        // line, the leading newline leaving a blank line before it; with no Global line the file
        // is unchanged.
        var insert_at = sln_lines.FindIndex(o => o.Trim() == "Global");
        if (insert_at >= 0)
        {
          var lines_to_insert = new[] {
            "\nProject(\"{2150E333-8FDC-42A3-9474-1A3956D46DE8}\") = \"Solution Items\", \"Solution Items\", \"{FC1CFAD6-FDDA-48E7-8F1E-53FC3FF44485}\"",
            "\tProjectSection(SolutionItems) = preProject",
            "\t\tDirectory.Packages.props = Directory.Packages.props",
            "\tEndProjectSection",
            "EndProject"
          };

          var result = new List<string>();
          result.AddRange(sln_lines.Take(insert_at));
          result.AddRange(lines_to_insert);
          result.AddRange(sln_lines.Skip(insert_at));

          File.WriteAllLines(solution_file, result);
          continue;
        }
      }
    }
  }

  /// <summary>
  /// Collects the distinct Include values of PackageReference elements case-sensitively; references
  /// with only an Update attribute add nothing.
  /// </summary>
  private IReadOnlyList<string> ReadPackageIdsFromProjectFile(string csproj_file)
  {
    var packages = new HashSet<string>();

    using var xml_reader = XmlReader.Create(csproj_file);
    while (xml_reader.ReadToFollowing("PackageReference"))
    {
      var package_id = xml_reader.GetAttribute("Include");
      if (!string.IsNullOrEmpty(package_id))
      {
        this.logger.LogWarning("Found package reference: {package_id}", package_id);
        packages.Add(package_id);
      }
    }

    return [.. packages];
  }
}
