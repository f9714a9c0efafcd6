/*
 * Hosts a single HTML page that scans a folder entered in a form and streams each found project,
 * with its modules and files, into the response as the scanner reports it. When USE_ELECTRON is
 * "true", the app is started in the background and shown by an electron process pointed at its
 * first bound URL. The app is stopped once that process exits; otherwise it runs as a plain web
 * server.
 */
using System.Net;
using System.Text;
using CliWrap;
using FrameworkTools.Shared;
using FrameworkTools.Shared.Models;
using FrameworkTools.Shared.Services;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddFrameworkToolsShared();
var app = builder.Build();

// One page: a folder field, and below it each project that ProjectScanner finds under that folder.
app.MapGet("/", async (HttpContext context, ProjectScanner project_scanner, string? folder) =>
{
  // The content type must be set before the first write, because that write sends the headers.
  context.Response.ContentType = "text/html; charset=utf-8";
  await context.Response.WriteAsync(
      "<!DOCTYPE html><html><head><title>FrameworkTools</title></head><body>"
      + $"<form method=\"get\"><input name=\"folder\" size=\"80\" value=\"{WebUtility.HtmlEncode(folder)}\"> <button>Scan</button></form>");

  if (!string.IsNullOrEmpty(folder))
  {
    // Each project is rendered and written inside the callback, so the page grows while the scan
    // runs rather than after it ends.
    await project_scanner.ScanAsync(folder, async project_model =>
    {
      StringBuilder html = new();
      html.Append($"<h2>{WebUtility.HtmlEncode(project_model.AbsolutePath)}</h2><p>Framework: {project_model.IsFramework}</p>");
      foreach (ModuleModel module_model in project_model.Modules)
      {
        html.Append($"<h3>{WebUtility.HtmlEncode(module_model.Name)} ({WebUtility.HtmlEncode(module_model.RelativePath)})</h3><ul>");
        foreach (ModuleFileModel module_file in module_model.ModuleFiles)
        {
          html.Append($"<li>{WebUtility.HtmlEncode(module_file.RelativePath)} ({module_file.FileType})</li>");
        }
        html.Append("</ul>");
      }
      await context.Response.WriteAsync(html.ToString());
    });
  }

  await context.Response.WriteAsync("</body></html>");
});

// Desktop-shell mode: the app shows itself in Electron and stops when that window closes.
if (Environment.GetEnvironmentVariable("USE_ELECTRON") == "true")
{
  // StartAsync returns once the server listens, so app.Urls already holds the bound address when
  // electron is launched with it.
  await app.StartAsync();
  await Cli.Wrap("electron")
      .WithArguments([app.Urls.First()])
      .WithStandardOutputPipe(PipeTarget.ToDelegate(Console.WriteLine))
      .ExecuteAsync();
  await app.StopAsync();
}
else
{
  await app.RunAsync();
}
