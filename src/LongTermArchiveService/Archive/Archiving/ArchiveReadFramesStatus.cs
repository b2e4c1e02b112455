namespace LongTermArchiveService.Archive.Archiving
{
  /// <summary>
  ///   LongTermArchiveService.Archive.Archiving.ArchiveReadFramesStatus enum categorizes the work archive reader.
  /// </summary>
  public enum ArchiveReadFramesStatus
  {
    /// <summary>
    ///   Disabled.
    /// </summary>
    Disabled,

    /// <summary>
    ///   Initialize.
    /// </summary>
    Initializing,

    /// <summary>
    ///   Download frames.
    /// </summary>
    Downloading,

    /// <summary>
    ///   Download completed.
    /// </summary>
    Finished = 4
  }
}
