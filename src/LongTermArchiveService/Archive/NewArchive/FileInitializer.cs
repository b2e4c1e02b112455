/*
 * Identifies one archive file by media description, drive, folder and file id, and fixes its
 * serialized size. Equals and GetHashCode use only FileId, while IsSame compares every field. As a
 * result, two initializers differing only in drive or folder are equal as dictionary keys but not
 * the same by IsSame.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive;

   internal struct FileInitializer : IFileInitializer, IEquatable<FileInitializer>
    {
        private readonly MediaDescriptionInternal _description;

        private readonly Guid _driveId;

        private readonly Guid _folderId;

        private readonly Guid _fileId;
        
        public MediaDescriptionInternal Description => _description;

        public Guid FileId => _fileId;

        public Guid DriveId => _driveId;

        public Guid FolderId => _folderId;

        public FileInitializer(
            MediaDescriptionInternal description,
            Guid driveId,
            Guid folderId,
            Guid fileId
        )
        {
            _description = description;
            _driveId = driveId;
            _fileId = fileId;
            _folderId = folderId;
        }

        /// <summary>
        /// The 48 bytes are the three Guid fields at 16 bytes each.
        /// </summary>
        public static int ToBytesLength => VersionUtils.VersionInfoLength +
                                           MediaDescriptionInternal.ToBytesLength +
                                           sizeof(long) +     // 8
                                           (3 * 16);  // 48

        /// <summary>
        /// Returns false for null or any other type. For a FileInitializer it compares descriptions
        /// with their own IsSame and the three ids with Guid.Equals.
        /// </summary>
        public bool IsSame(Object other)
        {
            if (!(other is FileInitializer))
            {
                return false;
            }

            var otherInit = (FileInitializer) other;


            return Description.IsSame(otherInit.Description)
                   && DriveId.Equals(otherInit.DriveId)
                   && FolderId.Equals(otherInit.FolderId)
                   && FileId.Equals(otherInit.FileId);
        }

        public bool Equals(FileInitializer other)
        {
            return FileId.Equals(other.FileId);
        }

        public override bool Equals(object? obj)
        {
            if (!(obj is FileInitializer))
            {
                return false;
            }

            return Equals((FileInitializer) obj);
        }

        public override int GetHashCode()
        {
            return FileId.GetHashCode();
        }
    }
