/*
 * Kinds of module file, each selecting which content field holds data.
 */
namespace FrameworkTools.Shared.Models;

public enum ModuleFileType
{
  TextFile,
  BinaryFile,
  SymbolicLink,
}
