namespace LongTermArchiveService.Archive.Archiving
{
  /// <summary>
  /// Stream interface for reading archive frames.
  /// </summary>
  public interface IReadFramesStream : System.IDisposable
  {
    /// <summary>
    /// Gets or sets value of read status.
    /// </summary>
    ArchiveReadFramesStatus Status { get; set; }

    /// <summary>
    /// Gets or sets value of portion of frames from archive.
    /// </summary>
    ArchiveReadFramesBuffer FramesPortion { get; set; }

    /// <summary>
    /// Gets or sets value of frame type.
    /// </summary>
    FrameTypes FrameType { get; set;  }

    /// <summary>
    /// Loads next frames portion from first stream to second.
    /// </summary>
    /// <param name="archiveReader">Object for loading.</param>
    /// <param name="isForward">Direction.</param>
    /// <param name="speed">Read speed.</param>
    /// <param name="canSkipFrames">Can skip frames while reading.</param>
    /// <param name="forceOnlyI">Force only I-frames while reading. If true - canSkipFrames argument must be false.</param>
    /// <param name="readPortion">Frames number in read portion.</param>
    /// <returns></returns>
    ArchiveReadFramesBuffer ReadNextFramesPortion(
      IArchiveReader archiveReader,
      bool isForward,
      double speed,
      bool canSkipFrames,
      bool forceOnlyI,
      int readPortion);
  }
}
