/*
 * Scans one project folder whose module config sets a variable and exclusions, and checks exactly
 * which files the module reports. It also checks that the variable's value is turned back into its
 * name in paths, text and link targets, and that binary content is left as it is.
 */
using FrameworkTools.Shared;
using FrameworkTools.Shared.Models;
using FrameworkTools.Shared.Services;
using Microsoft.Extensions.DependencyInjection;

namespace FrameworkTools.Tests;

public class ProjectScannerTests
{
  [Fact]
  public async Task Scan_AppliesVariablesExcludesAndSkipsInsideModule_AndKeepsLinksByTarget()
  {
    // The scan root is itself named build, yet app/build/e.cs must still be dropped.
    string folder = Path.Combine(TestFiles.NewFolder(), "build");
    TestFiles.Write(folder, ".project/config.json", """{"modules": [{"name": "App", "relative_path": "app", "variables": {"__NAME__": "Acme"}, "exclude": ["src", "__NAME__"]}]}""");
    // A config.json outside a .project folder does not make a second project, since Assert.Single
    // expects one.
    TestFiles.Write(folder, "other/config.json", """{"modules": []}""");
    TestFiles.Write(folder, "app/Acme/Acme.txt", "Acme app");
    TestFiles.Write(folder, "app/Acme.png", "Acme");
    TestFiles.Write(folder, "app/src/a.cs", "");
    TestFiles.Write(folder, "app/src2/b.cs", "");
    TestFiles.Write(folder, "app/bin/Debug/c.cs", "");
    TestFiles.Write(folder, "app/obj/Release/d.cs", "");
    TestFiles.Write(folder, "app/build/e.cs", "");
    TestFiles.Write(folder, "app/notes.xyz", "");
    File.CreateSymbolicLink(Path.Combine(folder, "app/link.cs"), "Acme/missing.cs");
    ProjectScanner scanner = new ServiceCollection().AddLogging().AddFrameworkToolsShared()
        .BuildServiceProvider().GetRequiredService<ProjectScanner>();
    List<ProjectModel> projects = [];

    await scanner.ScanAsync(folder, project_model =>
    {
      projects.Add(project_model);
      return Task.CompletedTask;
    });

    ModuleModel module_model = Assert.Single(Assert.Single(projects).Modules);
    Dictionary<string, ModuleFileModel> files = module_model.ModuleFiles.ToDictionary(o => o.RelativePath);
    // Ordinal order puts 'A' (65) before '_' (95) before 'l' (108). src2/b.cs, notes.xyz and the
    // files under bin, obj and build are all expected to be absent.
    Assert.Equal(["Acme.png", "__NAME__/__NAME__.txt", "link.cs"], files.Keys.Order(StringComparer.Ordinal));
    Assert.Equal((ModuleFileType.TextFile, "__NAME__ app"), (files["__NAME__/__NAME__.txt"].FileType, files["__NAME__/__NAME__.txt"].ContentText));
    Assert.Equal((ModuleFileType.BinaryFile, "Acme"), (files["Acme.png"].FileType, System.Text.Encoding.UTF8.GetString(files["Acme.png"].ContentBytes)));
    Assert.Equal((ModuleFileType.SymbolicLink, "__NAME__/missing.cs"), (files["link.cs"].FileType, files["link.cs"].LinkTarget));
  }
}
