/*
 * Identifies an index by an index id and a folder id. Its serialized size is the version header
 * plus 32 bytes, which is two 16-byte Guids.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    struct IndexInitializer
    {
        public readonly Guid IndexId;
        public readonly Guid FolderId;

        public IndexInitializer(Guid indexId, Guid folderId)
        {
            IndexId = indexId;
            FolderId = folderId;
        }

        public int ToBytesLength
        {
            get
            {
                return VersionUtils.VersionInfoLength + 32;
            }
        }

        /// <summary>
        /// Returns false for null or for any other type; two values match only when both ids are
        /// equal.
        /// </summary>
        public bool IsSame(object other)
        {
            if (!(other is IndexInitializer))
                return false;
            IndexInitializer otherInitializer = (IndexInitializer) other;
            return IndexId.Equals(otherInitializer.IndexId) && FolderId.Equals(otherInitializer.FolderId);
        }
    }
}
