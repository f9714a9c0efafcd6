/*
 * A module ready for scanning: its config fields, its absolute folder and, after LoadFilesAsync,
 * its file list.
 */
namespace FrameworkTools.Shared.Models;

public class ModuleModel
{
  public required string Name { get; set; }
  public required string RelativePath { get; set; }
  public required string AbsolutePath { get; set; }
  public required Dictionary<string, string> Variables { get; set; } = [];
  public required List<string> Exclude { get; set; } = [];
  public required List<ModuleFileModel> ModuleFiles { get; set; } = [];
}
