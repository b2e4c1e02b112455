namespace ArchiveCatalog
{
    /// <summary>
    /// Combines a chunk locator with the ids of its files.
    /// </summary>
    internal struct ArchiveFileBatch
    {
        public ArchiveFileBatch(System.Guid[] fileIds, ChunkLocator locator)
        {
            FileIds = fileIds;
            Locator = locator;
        }

        /// <summary>
        /// Sixteen bytes per file id, because each Guid serializes to 16 bytes, plus an int for the
        /// array length.
        /// </summary>
        public int GetSerializedSize() => SerializationSizes.VersionInfoLength() + Locator.ToBytesLength() + sizeof(int) + (16 * FileIds.Length);

        public readonly System.Guid[] FileIds;

        public readonly ChunkLocator Locator;

        public bool MatchesBatch(object obj)
        {
            if (!(obj is ArchiveFileBatch))
            {
                return false;
            }

            ArchiveFileBatch other = (ArchiveFileBatch)obj;

            // Check if the locator is the same
            if (!Locator.IsSame(other.Locator))
            {
                return false;
            }

            // Check size of the GUID array
            if (FileIds.Length != other.FileIds.Length)
            {
                return false;
            }

            // Ids are compared by position, so the same ids in a different order do not match.
            for (int i = 0; i < FileIds.Length; i++)
            {
                // Check if the file ID is the same
                if (!FileIds[i].Equals(other.FileIds[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
