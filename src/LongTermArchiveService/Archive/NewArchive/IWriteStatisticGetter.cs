/*
 * Read side of write statistics: per-second rates for bytes, video frames and sound frames, plus
 * the ArchiveTypes of the drives being written.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IWriteStatisticGetter
    {
        long WriteBytesPerSecond { get; }
        long WriteVideoFramesPerSecond { get; }
        long WriteSoundFramesPerSecond { get; }
        ArchiveTypes GetArchiveWritingDriveTypes();
    }
}
