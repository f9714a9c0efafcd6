/*
 * Pairs two projects and holds one diff per compared module.
 */
namespace FrameworkTools.Shared.Models;

public class ProjectDiffModel
{
  public required ProjectModel OwnProject { get; set; }
  public required ProjectModel OtherProject { get; set; }
  public required List<ModuleDiffModel> ModuleDiffs { get; set; } = [];
}
