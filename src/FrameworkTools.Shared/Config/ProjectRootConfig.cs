/*
 * Root of a .project/config.json document: a framework flag, project-wide variables and the module
 * entries.
 */
using System.Text.Json.Serialization;

namespace FrameworkTools.Shared.Config;

public class ProjectRootConfig
{
  [JsonPropertyName("is_framework")]
  public bool IsFramework { get; set; } = false;

  [JsonPropertyName("variables")]
  public Dictionary<string, string> Variables { get; set; } = [];

  [JsonPropertyName("modules")]
  public List<ModuleConfig> Modules { get; set; } = [];
}
