/*
 * Holds the ids of the files in one folder together with the folder's initializer, and gives its
 * serialized size and a deep comparison.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal struct FolderIndex
    {
        public readonly Guid[] FileIds;
        public readonly FolderIndexInitializer FolderIndexInitializer;

        public FolderIndex(Guid[] fileIds, FolderIndexInitializer folderIndexInitializer)
        {
            FileIds = fileIds;
            FolderIndexInitializer = folderIndexInitializer;
        }

        /// <summary>
        /// The size grows with the file count: version, initializer, a 4-byte count, then 16 bytes
        /// per Guid. For example, 3 files add 48 bytes.
        /// </summary>
        public int ToBytesLength => VersionUtils.VersionInfoLength + FolderIndexInitializer.ToBytesLength + sizeof(int) + 16 * FileIds.Length;

        public bool IsSame(Object other)
        {
            if (!(other is FolderIndex))
            {
                return false;
            }

            var otherFolder = (FolderIndex)other;

            if (!FolderIndexInitializer.IsSame(otherFolder.FolderIndexInitializer))
            {
                return false;
            }

            if (FileIds.Length != otherFolder.FileIds.Length)
            {
                return false;
            }

            // Ids are compared position by position, so the same ids in a different order are not
            // the same.
            for (var i = 0; i < FileIds.Length; i++)
            {
                if (!FileIds[i].Equals(otherFolder.FileIds[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
