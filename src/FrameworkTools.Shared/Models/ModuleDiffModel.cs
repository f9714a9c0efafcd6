/*
 * Pairs two module models, records the own side's paths, and holds one diff entry per compared
 * file.
 */
namespace FrameworkTools.Shared.Models;

public class ModuleDiffModel
{
  public required string OwnRelativePath { get; set; }
  public required string OwnAbsolutePath { get; set; }
  public required ModuleModel OwnModule { get; set; }
  public required ModuleModel OtherModule { get; set; }
  public required List<ModuleFileDiffModel> ModuleFileDiffs { get; set; } = [];
}
