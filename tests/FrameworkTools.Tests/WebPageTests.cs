/*
 * Hosts Program in memory through WebApplicationFactory and requests the page once with a folder
 * to scan and once with an empty field.
 */
using Microsoft.AspNetCore.Mvc.Testing;

namespace FrameworkTools.Tests;

public class WebPageTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
  [Fact]
  public async Task Page_ListsProjectsModulesAndFiles()
  {
    string folder = TestFiles.NewFolder();
    // is_framework true renders as True through bool's string form, and the skip exclusion keeps
    // Old.cs off the page.
    TestFiles.Write(folder, "acme/.project/config.json", """{"is_framework": true, "variables": {"__NAME__": "Acme"}, "modules": [{"name": "Core", "relative_path": "core", "variables": {"__NAME__": "Acme"}, "exclude": ["skip"]}]}""");
    TestFiles.Write(folder, "acme/core/Acme.cs", "class Acme;");
    TestFiles.Write(folder, "acme/core/logo.png", "");
    TestFiles.Write(folder, "acme/core/skip/Old.cs", "");
    HttpClient client = factory.CreateClient();

    string page = await client.GetStringAsync("/?folder=" + Uri.EscapeDataString(folder));

    // The heading matches the raw path only while HtmlEncode leaves it unchanged, as for a path
    // without &, < or quotes.
    Assert.Contains($"<h2>{Path.Combine(folder, "acme")}</h2><p>Framework: True</p><h3>Core (core)</h3>", page);
    Assert.Contains("<li>__NAME__.cs (TextFile)</li>", page);
    Assert.Contains("<li>logo.png (BinaryFile)</li>", page);
    Assert.DoesNotContain("Old.cs", page);
  }

  [Fact]
  public async Task Page_WithEmptyField_ShowsFormAlone()
  {
    // An empty folder value passes the IsNullOrEmpty check, so no scan runs and no heading
    // appears.
    string page = await factory.CreateClient().GetStringAsync("/?folder=");

    Assert.Contains("<form", page);
    Assert.DoesNotContain("<h2>", page);
  }
}
