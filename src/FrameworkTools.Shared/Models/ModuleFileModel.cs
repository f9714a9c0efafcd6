/*
 * One file kept from a module folder, with its path relative to the module root and its absolute
 * path.
 */
using System.Text.Json.Serialization;

namespace FrameworkTools.Shared.Models;

public class ModuleFileModel
{
  public required string RelativePath { get; set; }
  public required string AbsolutePath { get; set; }
  public required ModuleFileType FileType { get; set; }

  /// <summary>
  /// ProjectScanner fills only the field that matches FileType and leaves the other two empty.
  /// </summary>
  public required string ContentText { get; set; }
  public required byte[] ContentBytes { get; set; }

  public required string LinkTarget { get; set; }
  public required DateTimeOffset Timestamp { get; set; }

  public required UnixFileMode UnixFileMode { get; set; }
}
