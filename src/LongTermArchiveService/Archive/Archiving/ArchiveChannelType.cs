using System;

namespace LongTermArchiveService.Archive.Archiving
{
  /// <summary>
  /// Archive channel type.
  /// </summary>
  [Serializable]
  public enum ArchiveChannelType
  {
    /// <summary>
    /// Main
    /// </summary>
    Main,
    /// <summary>
    /// Reserved
    /// </summary>
    Reserved = 1,
    /// <summary>
    /// Other
    /// </summary>
    Other = 2,
    /// <summary>
    /// SD cards
    /// </summary>
    SdCards = 4,
    /// <summary>
    /// Duplicate
    /// </summary>
    Duplicate = 8,
  }
}
