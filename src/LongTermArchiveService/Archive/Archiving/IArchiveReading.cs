using LongTermArchiveService.Archive.Config;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;

using System;

namespace LongTermArchiveService.Archive.Archiving
{
  public interface IArchiveReader
  {
    ArchiveStateInfo GetArchiveInfo();

    IMediaReader<MediaDescription> TryCreateNewArchiveMediaReader(MediaDescription mediaDescription);

    /// <summary>
    ///  Algorithm, which takes MediaStream and MediaChannel as parameters and returns sound / video, while reading from disk
    /// </summary>
    /// <param name="mediaStream">mediaStream</param>
    /// <param name="description">MediaDescription</param>
    /// <returns>Returns interface IRawFramesStream</returns>
    IRawFramesStream CreateRawFramesStream(IMediaStream mediaStream, MediaDescription description);

    /// <summary>
    /// Sizes are reported in whole megabytes, per archive, drive or channel.
    /// </summary>
    long GetTotalArchiveSizeInMb();

    long GetArchiveSizeOnDriveInMb(Guid driveId);

    long GetArchiveSizeForChannelInMb(Guid channelId);

    /// <summary>
    /// Defaults to the main archive's video stream.
    /// </summary>
    DateTime GetLastTimeStampForChannelArchive(Guid channelId, ArchiveTypes archiveTypes = ArchiveTypes.Main, MediaTypes mediaTypes = MediaTypes.Video);
    
    /// <summary>
    /// Write rates are given per second.
    /// </summary>
    long WriteBytesPerSecond();

    long WriteVideoFramesPerSecond();

    long WriteSoundFramesPerSecond();

    /// <summary>
    /// Error ocurred in saving frames to archive.
    /// After failed check - possible records will continue
    /// </summary>
    bool? IsErrorInFramesSaving { get; }

    /// <summary>
    /// If all archive drives are corrupted and no frames can be written - 
    /// archive must be stopped because of the possibility of writing
    /// to the disk will however arise.
    /// </summary>
    bool? IsErrorInAllDrivesCorrupted { get; }

    /// <summary>
    /// Returns the archive types that drives are currently written as, as combinable flags.
    /// </summary>
    ArchiveTypes GetArchiveWritingDriveTypes();

    WriteStatisticProvider WriteStatisticProvider { get; }
  }

  /// <summary>
  /// MaxArchivePendingWriteSize is a limit of the same type as the current pending counters.
  /// </summary>
  public interface IArchiveWriter
  {
    bool DuplicateRecordEnabled { get; }

    IArchivePendingWriteCounters MaxArchivePendingWriteSize { get; }

    /// <summary>
    /// Takes the archive type and the source id the stream writes for.
    /// </summary>
    IArchiveFramesWriterStream CreateFramesWriterStream(ArchiveTypes archiveType, Guid srcId);

    IArchivePendingWriteCounters GetCurrentPendingWriteCounters();
  }
}
