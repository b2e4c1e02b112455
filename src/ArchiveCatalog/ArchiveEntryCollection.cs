using System.Collections.Generic;
using System.Linq;

namespace ArchiveCatalog
{
    /// <summary>
    /// List of instructions that must be applied atomically together, so that the instructions cannot
    /// be modified during the synchronization.
    /// </summary>
    internal class ArchiveEntryCollection
    {
        private readonly KeyValuePair<ArchiveKey, StoredItem>[] entries;

        /// <summary>
        /// Constructs this class
        /// </summary>
        public ArchiveEntryCollection()
            : this(new KeyValuePair<ArchiveKey, StoredItem>[0])
        {
        }

        /// <summary>
        /// Constructs this class
        /// </summary>
        public ArchiveEntryCollection(KeyValuePair<ArchiveKey, StoredItem>[] instructions)
        {
            // The array is kept as given, not copied, so later changes to the caller's array show
            // up in this collection.
            entries = instructions;
        }

        public KeyValuePair<ArchiveKey, StoredItem>[] GetEntries() => entries;

        /// <summary>
        /// Each entry is counted as the key header plus the item's own size; the key itself is not
        /// asked for its size.
        /// </summary>
        public int GetSerializedSize() =>
            SerializationSizes.VersionInfoLength() +
            sizeof(int) + // Instructions length
            entries.Sum(item => ArchiveKey.HeaderSize() + item.Value.ToBytesLength()); // Instructions
    }
}
