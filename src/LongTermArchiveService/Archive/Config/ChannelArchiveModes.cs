namespace LongTermArchiveService.Archive.Config
{
  /// <summary>
  /// Modes of channel operation
  /// </summary>
  public enum ChannelArchiveModes
  {
    /// <summary>
    /// Values start at 1, so a default zero is not a defined mode.
    /// </summary>
    MDandManual = 1,

    /// <summary>
    /// To write continuously
    /// </summary>
    AlwaysOn = 2,

    /// <summary>
    /// Only for manual entry
    /// </summary>
    OnlyManual = 3,

    /// <summary>
    /// By Schedule
    /// </summary>
    BySchedule = 4
  }
}
