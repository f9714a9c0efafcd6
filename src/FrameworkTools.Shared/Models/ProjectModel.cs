/*
 * A scanned project: its root folder, framework flag, project-wide variables and the modules built
 * from its config.
 */
using System.Text.Json.Serialization;
using FrameworkTools.Shared.Config;

namespace FrameworkTools.Shared.Models;

public class ProjectModel
{
  public required string AbsolutePath { get; set; } = string.Empty;
  public required bool IsFramework { get; set; } = false;
  public required Dictionary<string, string> Variables { get; set; } = [];
  public required List<ModuleModel> Modules { get; set; } = [];
}
