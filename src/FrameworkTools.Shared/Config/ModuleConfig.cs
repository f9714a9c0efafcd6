/*
 * One module entry in the project config JSON: its name, folder relative to the project root,
 * variables and excluded path prefixes.
 */
using System.Text.Json.Serialization;

namespace FrameworkTools.Shared.Config;

public class ModuleConfig
{
  [JsonPropertyName("name")]
  public required string Name { get; set; }

  [JsonPropertyName("relative_path")]
  public required string RelativePath { get; set; }

  /// <summary>
  /// Key is the variable name; value is the literal text the scanner swaps for it.
  /// </summary>
  [JsonPropertyName("variables")]
  public Dictionary<string, string> Variables { get; set; } = [];

  [JsonPropertyName("exclude")]
  public List<string> Exclude { get; set; } = [];
}
