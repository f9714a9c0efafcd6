/*
 * Builds small solution folders backed by a local folder feed of stub packages, then runs the
 * package updater, resolved from the shared service registrations, directly against them. The
 * tests check where the props entry lands in an existing solution items section and that projects
 * under _OriginalFiles contribute no pins. They also check that an unreachable source, a version
 * given by an MSBuild property and a package absent from every feed are each skipped without
 * stopping the other updates.
 */
using System.Net;
using System.Net.Sockets;
using FrameworkTools.Shared;
using FrameworkTools.Shared.Services;
using Microsoft.Extensions.DependencyInjection;

namespace FrameworkTools.Tests;

public class NugetPackageUpdaterTests
{
  /// <summary>
  /// A solution folder whose NuGet.Config names only a local feed: Alpha is pinned at 8.0.1, Beta is
  /// referenced but unpinned.
  /// </summary>
  public static string NewSolution(string sln_text)
  {
    string folder = TestFiles.NewFolder();
    TestFiles.Write(folder, "Test.sln", sln_text);
    // The clear element drops inherited sources, so only the feed folder beside this config is
    // searched.
    TestFiles.Write(folder, "NuGet.Config", "<configuration><packageSources><clear /><add key=\"feed\" value=\"feed\" /></packageSources></configuration>");
    TestFiles.Write(folder, "App/App.csproj", "<Project><ItemGroup><PackageReference Include=\"Alpha\" /><PackageReference Include=\"Beta\" /></ItemGroup></Project>");
    TestFiles.Write(folder, "Directory.Packages.props", "<Project>\n  <ItemGroup>\n    <PackageVersion Include=\"Alpha\" Version=\"8.0.1\" />\n  </ItemGroup>\n</Project>\n");
    // Each version covers one case: for Alpha pinned at 8.0.1, 8.0.3 is the newest stable in its
    // major, 8.1.0-beta is a prerelease and 9.0.0 a new major. Gamma is referenced only by a
    // project the updater must skip.
    foreach ((string id, string version) in new[] { ("Alpha", "8.0.1"), ("Alpha", "8.0.3"), ("Alpha", "8.1.0-beta"), ("Alpha", "9.0.0"), ("Beta", "1.0.0"), ("Beta", "2.0.0"), ("Gamma", "1.0.0") })
    {
      TestFiles.WritePackage(Path.Combine(folder, "feed"), id, version);
    }
    return folder;
  }

  [Fact]
  public async Task Update_FillsExistingSolutionItems_AndSkipsOriginalFiles()
  {
    string folder = NewSolution("""
        Microsoft Visual Studio Solution File, Format Version 12.00
        Project("{2150E333-8FDC-42A3-9474-1A3956D46DE8}") = "Solution Items", "Solution Items", "{6C5F1D3A-0D5B-4E55-9B8A-2F1E6A6F0C11}"
        	ProjectSection(SolutionItems) = preProject
        		README.md = README.md
        	EndProjectSection
        EndProject
        Global
        EndGlobal
        """);
    TestFiles.Write(folder, "_OriginalFiles/Old/Old.csproj", "<Project><ItemGroup><PackageReference Include=\"Gamma\" /></ItemGroup></Project>");
    NugetPackageUpdater updater = new ServiceCollection().AddLogging().AddFrameworkToolsShared()
        .BuildServiceProvider().GetRequiredService<NugetPackageUpdater>();

    await updater.UpdateAllPackagesAsync(folder, CancellationToken.None);

    string[] sln_lines = File.ReadAllLines(Path.Combine(folder, "Test.sln"));
    // Index 3 is the first line inside the existing ProjectSection, so the entry goes in ahead of
    // README.md rather than into a new section.
    Assert.Equal("Directory.Packages.props = Directory.Packages.props", sln_lines[3].Trim());
    Assert.Single(sln_lines, o => o.Contains("Solution Items"));
    Assert.DoesNotContain("Gamma", File.ReadAllText(Path.Combine(folder, "Directory.Packages.props")));
  }

  [Fact]
  public async Task Update_SkipsUnreachableSourceAndPropertyPin_AndUpdatesTheRest()
  {
    string folder = NewSolution("Global\nEndGlobal\n");
    // Binding port 0 and stopping at once yields a port with no listener, so the added source
    // refuses connections.
    TcpListener listener = new(IPAddress.Loopback, 0);
    listener.Start();
    int closed_port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    TestFiles.Write(folder, "NuGet.Config", $"<configuration><packageSources><clear /><add key=\"feed\" value=\"feed\" /><add key=\"down\" value=\"http://localhost:{closed_port}/index.json\" /></packageSources></configuration>");
    TestFiles.Write(folder, "Tool/Tool.csproj", "<Project><ItemGroup><PackageReference Include=\"Delta\" /></ItemGroup></Project>");
    // Beta's version is an MSBuild property reference, which must survive the update unchanged.
    TestFiles.Write(folder, "Directory.Packages.props", "<Project>\n  <ItemGroup>\n    <PackageVersion Include=\"Alpha\" Version=\"8.0.1\" />\n    <PackageVersion Include=\"Beta\" Version=\"$(BetaVersion)\" />\n  </ItemGroup>\n</Project>\n");
    NugetPackageUpdater updater = new ServiceCollection().AddLogging().AddFrameworkToolsShared()
        .BuildServiceProvider().GetRequiredService<NugetPackageUpdater>();

    await updater.UpdateAllPackagesAsync(folder, CancellationToken.None);

    string props = File.ReadAllText(Path.Combine(folder, "Directory.Packages.props"));
    Assert.Contains("<PackageVersion Include=\"Alpha\" Version=\"8.0.3\" />", props);
    Assert.Contains("<PackageVersion Include=\"Beta\" Version=\"$(BetaVersion)\" />", props);
    Assert.DoesNotContain("Delta", props);
  }
}
