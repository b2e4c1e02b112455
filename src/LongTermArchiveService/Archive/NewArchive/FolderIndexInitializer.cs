/*
 * Identifies a folder index by media description and folder id. Its serialized size is version
 * info, the description and one 16-byte Guid. IsSame compares both fields and returns false for
 * any other type.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal struct FolderIndexInitializer
    {
        public readonly MediaDescriptionInternal Description;
        public readonly Guid FolderId;

        public FolderIndexInitializer(MediaDescriptionInternal description, Guid folderId)
        {
            Description = description;
            FolderId = folderId;
        }

        public int ToBytesLength => VersionUtils.VersionInfoLength + MediaDescriptionInternal.ToBytesLength + 16;

        public bool IsSame(Object other)
        {
            if (!(other is FolderIndexInitializer))
            {
                return false;
            }

            var otherInit = (FolderIndexInitializer)other;


            return Description.IsSame(otherInit.Description)
                   && FolderId.Equals(otherInit.FolderId);
        }
    }
}
