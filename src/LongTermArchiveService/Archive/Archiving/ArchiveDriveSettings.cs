using LongTermArchiveService.Archive.Config;

namespace LongTermArchiveService.Archive.Archiving
{
    /// <summary>
    /// One drive given to LocalArchive.InitializeNewArchive. MinFreeSpace and MaxArchiveSize are in
    /// megabytes.
    /// </summary>
    public class ArchiveDriveSettings
    {
        public Guid DriveId { get; set; }
        public string DriveName { get; set; }
        public string Path { get; set; }
        public bool EnableArchiveOnDrive { get; set; }
        public ArchiveDriveStatus DriveStatus { get; set; }
        /// <summary>
        /// In megabytes. ArchiveHost passes 1000 here and 1000 MiB, as bytes, to the logic drive.
        /// </summary>
        public long MinFreeSpace { get; set; }
        public long MaxArchiveSize { get; set; }
        public bool EmergencyDrive { get; set; }
        public bool DuplicateDrive { get; set; }
    }
}
