namespace LongTermArchiveService.Archive.Archiving
{
    using LongTermArchiveService.Archive.Util;


    using LongTermArchiveService.Archive.NewArchive;

    /// <summary>
    /// Implementation of a logical archive drive.
    /// Several logic drives can be placed on one physical drive.
    /// </summary>
    public class ArchiveLogicDrive
    {
        #region Variable

        /// <summary>
        /// A logical drive holds its own size limits and file length. Several logical drives can
        /// share one physical drive.
        /// </summary>
        public ArchiveLogicDriveConfig archiveLogicDriveConfig;

        /// <summary>
        /// Minimum logical volume unloading volume (300 megabytes by default).
        /// </summary>
        private long minFreeSize;

        /// <summary>
        /// Minimum free space for replication (300 megabytes by default)
        /// </summary>
        private long minFreeSizeForReplication;

        /// <summary>
        /// The maximum size of the archive in bytes, is defined by the user task 
        /// </summary>
        private long maxArchiveSize;

        /// <summary>
        /// The ability to store the database to this logical media.
        /// </summary>
        private readonly bool _enableDatabaseOnDrive;

        private readonly ArchiveTypes _archiveType;

        public long TotalBytes;

        #endregion

        #region Property

        /// <summary>
        /// The minimum size of a logical arch drive (300 megabytes by default).
        /// </summary>
        public long MinFreeSize
        {
            get { return this.minFreeSize; }
            set { this.minFreeSize = value; }
        }

        /// <summary>
        /// Minimum replication Logical archive drive size.
        /// </summary>
        public long MinFreeSizeForReplication
        {
            get { return this.minFreeSizeForReplication; }
            set { this.minFreeSizeForReplication = value; }
        }

        private string replicationFolder = string.Empty;
        public string ReplicationFolder
        {
            get { return this.replicationFolder; }
            set { this.replicationFolder = value; }
        }

        /// <summary>
        /// Replication space left, as the limit minus what the replication folder already uses; the
        /// result can be negative. Example: a 300 MB limit with 350 MB used gives -50 MB. With no
        /// folder set, the whole limit is returned.
        /// </summary>
        public long GetRealFreeReplicationSize()
        {
            if (string.IsNullOrEmpty(this.ReplicationFolder))
            {
                return this.MinFreeSizeForReplication;
            }

            return this.MinFreeSizeForReplication - DirectoryHelper.GetDirectorySize(this.ReplicationFolder, true);
        }

        /// <summary>
        /// Размер файла
        /// </summary>
        private long fileLength = 256 * 1024 * 1024;
        /// <summary>
        /// The length given to newly created files on this drive; the default is 256 MB.
        /// </summary>
        public long FileLength
        {
            get
            {
                return this.fileLength;
            }

            set
            {
                fileLength = value;
            }
        }

        /// <summary>
        /// Определяет разрешенно ли хранить базу данных на этом логическом диске.
        /// </summary>
        public bool EnableDatabaseOnDrive
        {
            get { return this._enableDatabaseOnDrive; }
        }

        public ArchiveTypes ArchiveType
        {
            get { return this._archiveType; }
        }

        /// <summary>
        /// Максимальный размер архива
        /// </summary>
        public long MaxArchiveSize
        {
            get
            {
                return maxArchiveSize;
            }
            set
            {
                maxArchiveSize = value;
            }
        }

        #endregion

        #region Init
        /// <summary>
        /// Initializes a new logical archive drive.
        /// </summary>
        /// <param name="archiveLogicDriveConfig"></param>
        /// <param name="minFreeSize">GA lower bound, in bytes</param>
        /// <param name="maxArchiveSize">The maximum size of the archive for the ring, in bytes, is specified by the user task</param>
        /// <param name="enableDatabaseOnDrive"></param>
        /// 
        public ArchiveLogicDrive(ArchiveLogicDriveConfig archiveLogicDriveConfig, long minFreeSize, long maxArchiveSize, bool enableDatabaseOnDrive, ArchiveTypes archiveTypes)
        {
            this.archiveLogicDriveConfig = archiveLogicDriveConfig;

            this.minFreeSize = minFreeSize;
            this.maxArchiveSize = maxArchiveSize;

            this._enableDatabaseOnDrive = enableDatabaseOnDrive;
            this._archiveType = archiveTypes;
        }
        #endregion
    }
}
