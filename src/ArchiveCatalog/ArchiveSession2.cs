/*
 * Holds the settings and counters of one logical archive drive: its config, capacity, used size,
 * directory, file size limit, position, encryption flag and archive type. The accessors store and
 * return values without validation.
 */
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.Util;

namespace ArchiveCatalog
{
    public class ArchiveSession2
    {
        public LongTermArchiveService.Archive.Archiving.ArchiveLogicDriveConfig DriveConfig;
        private long capacity;
        private long usedSize;
        private string directory = string.Empty;
        /// <summary>
        /// Default limit of 256 MiB (268435456 bytes); the constructor leaves it unchanged, so only
        /// SetMaxFileSize alters it.
        /// </summary>
        private long maxFileSize = (long)256 * 1024 * 1024;
        private long position;
        private readonly bool isEncrypted;
        private readonly LongTermArchiveService.Archive.NewArchive.ArchiveTypes archiveType;
        public long ThresholdBytes;

        public ArchiveSession2(LongTermArchiveService.Archive.Archiving.ArchiveLogicDriveConfig driveConfig, long capacity, long position, bool isEncrypted, LongTermArchiveService.Archive.NewArchive.ArchiveTypes archiveType)
        {
            this.DriveConfig = driveConfig;
            this.capacity = capacity;
            this.position = position;
            this.isEncrypted = isEncrypted;
            this.archiveType = archiveType;
        }

        public long GetCapacity()
        {
            return this.capacity;
        }

        public void SetCapacity(long value)
        {
            this.capacity = value;

        }

        public long GetUsedSize()
        {
            return this.usedSize;
        }

        public void SetUsedSize(long value)
        {
            this.usedSize = value;
        }


        public string GetDirectory()
        {
            return this.directory;
        }

        public void SetDirectory(string value)
        {
            this.directory = value;
        }

        /// <summary>
        /// With no directory set, the stored used size is returned unchanged; otherwise the bytes
        /// found on disk, counted recursively, are subtracted. Example: used size 1000 with 400
        /// bytes in the directory gives 600.
        /// </summary>
        public long GetRemainingSize()
        {
            if (string.IsNullOrEmpty(this.GetDirectory()))
            {
                return this.GetUsedSize();
            }
            // Scans the directory on every call, so the cost grows with the number of files.
            return this.GetUsedSize() - DirectoryHelper.GetDirectorySize(this.GetDirectory(), true);
        }

        public long GetMaxFileSize()
        {
            return this.maxFileSize;
        }

        public void SetMaxFileSize(long value)
        {
            this.maxFileSize = value;
        }
        public bool IsEncrypted()
        {
            return this.isEncrypted;
        }

        public LongTermArchiveService.Archive.NewArchive.ArchiveTypes GetArchiveType()
        {
            return this.archiveType;
        }

        public long GetPosition()
        {
            return position;
        }

        public void SetPosition(long value)
        {
            this.position = value;
        }
    }

}
