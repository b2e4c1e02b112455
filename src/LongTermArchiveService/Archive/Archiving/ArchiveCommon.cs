/*
 * Static, writable speed values shared across archive code: default, I-frames-only and device
 * sync.
 */
namespace LongTermArchiveService.Archive.Archiving
{
    public static class ArchiveCommon
    {
        public static double ArchiveSpeedDefault = 1;
        public static double ArchiveSpeedWhenOnlyIFrames = 20;
        public static double DeviceArchiveSyncSpeedDefault = 2;
    }
}
