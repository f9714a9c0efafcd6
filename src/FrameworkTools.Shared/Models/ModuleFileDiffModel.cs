/*
 * Compares one module file across two sides, own and other: the file type, flags for removal,
 * addition and change, and each side's text, bytes, link target, last-write time and Unix mode.
 */
using System.Text.Json.Serialization;

namespace FrameworkTools.Shared.Models;

public class ModuleFileDiffModel
{
  public required string OwnRelativePath { get; set; }
  public required string OwnAbsolutePath { get; set; }
  public required string OtherAbsolutePath { get; set; }
  public required ModuleFileType FileType { get; set; }

  public required bool IsRemoved { get; set; }
  public required bool IsAdded { get; set; }
  public required bool IsChanged { get; set; }

  /// <summary>
  /// As in ModuleFileModel, FileType decides which of the content fields carries data.
  /// </summary>
  public required string OwnContentText { get; set; }
  public required byte[] OwnContentBytes { get; set; }
  public required string OwnLinkTarget { get; set; }
  public required DateTimeOffset OwnTimestamp { get; set; }

  public required UnixFileMode OwnUnixFileMode { get; set; }

  public required string OtherContentText { get; set; }
  public required byte[] OtherContentBytes { get; set; }
  public required string OtherLinkTarget { get; set; }
  public required DateTimeOffset OtherTimestamp { get; set; }

  public required UnixFileMode OtherUnixFileMode { get; set; }
}
