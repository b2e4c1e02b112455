using System;

namespace LongTermArchiveService.Archive.NewArchive
{
  /// <summary>
  /// Flags: values combine, e.g. Main | Reserved is 3. No member has the value 4.
  /// </summary>
  [Flags]
  public enum ArchiveTypes
  {
    None = 0,
    Main = 1,
    Reserved = 2,
    SdCards = 8,
    Duplicate = 16
  }
}
