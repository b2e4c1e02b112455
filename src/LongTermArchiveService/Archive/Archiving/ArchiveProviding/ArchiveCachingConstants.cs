namespace LongTermArchiveService.Archive.Archiving.ArchiveProviding
{
  /// <summary>
  /// Constants for configuration cache archive frames
  /// </summary>
  public static class ArchiveCachingConstants
  {
    /// <summary>
    /// Inclusion of archive cache {@code true} enabled, {@code false} — disabled.
    /// </summary>
    public const bool DefaultEnabledArchiveCache = true;

    /// <summary>
    /// The default maximum number of frames in queue distributor.
    /// </summary>
    public const int DefaultMaxDistributorQueueSize = 128;

    /// <summary>
    /// Maximum number of frames in the queue the distributor at high playback speed
    /// </summary>
    public const int DefaultMaxDistributorQueueSizeAtHighSpeed = 1;

    /// <summary>
    /// FPS default archive.
    /// </summary>
    public const int DefaultArchiveFps = 25;

    /// <summary>
    /// The default number of frames the cache of reserve
    /// </summary>
    public const int DefaultFlushCacheFramesCount = 4;

    /// <summary>
    /// The time of the maximum queue size from the data distributor 0 to the maximum value.
    /// </summary>
    public const int RiseTimeOfDistributorQueueSizeToMaxMs = 10 * 1000;

    /// <summary>
    /// The default buffer duration in milliseconds (initial buffering).
    /// </summary>
    public const int DefaultBufferDurationMs = 3 * 1000;

    /// <summary>
    /// A constant indicating the speed of the transmission I-frames only
    /// </summary>
    public const double OnlyIFramesPlaySpeed = 5.0;

    /// <summary>
    /// Duration holes in the archive.
    /// </summary>
    public const int HoleDurationMs = 1000;

    /// <summary>
    ///  Duration holes in the archive for "Archive Expert".
    /// </summary>
    public const int ExpertArchiveHoleDurationMs = 3 * 1000;
  }
}
