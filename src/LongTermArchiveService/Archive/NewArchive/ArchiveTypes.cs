using System;

namespace LongTermArchiveService.Archive.NewArchive
{
  /// <summary>
  /// Flags: values combine, e.g. Main | Reserved is 3.
  /// </summary>
  [Flags]
  public enum ArchiveTypes
  {
    None = 0,
    Main = 1,
    Reserved = 2,
    Court = 4,
    SdCards = 8,
    Duplicate = 16
  }
}
