/*
 * ArchiveKey pairs a partition (type, media type and id) with an integer revision. Two keys are
 * equal only when both partition and revision match. The hash is built from the partition alone,
 * so all revisions of one partition share a hash code. CreateRevisions lists the fixed set of
 * revisions for a partition.
 */
using System.Collections.Generic;

namespace ArchiveCatalog
{
    /// <summary>
    /// Struct to identify a description of an index
    /// </summary>
    internal struct ArchiveKey : System.IEquatable<ArchiveKey>
    {
        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="partitionDescription"></param>
        /// <param name="version"></param>
        public ArchiveKey(ArchiveKey2 partitionDescription, int version = 0)
            : this(partitionDescription.ArchiveType, partitionDescription.MediaType, partitionDescription.Id, version)
        {
        }

        /// <summary>
        /// Construct
        /// </summary>
        public ArchiveKey(
            LongTermArchiveService.Archive.NewArchive.ArchiveTypes archiveType, LongTermArchiveService.Archive.NewArchive.MediaTypes mediaType, System.Guid archiveId, int version = 0)
        {
            Partition = new ArchiveKey2(archiveType, mediaType, archiveId);
            Revision = version;
        }

        /// <summary>
        /// Fixed byte length: version info plus three int fields and one 16-byte Guid, whatever the
        /// key's values.
        /// </summary>
        public static int HeaderSize() => SerializationSizes.VersionInfoLength() + sizeof(int) + sizeof(int) + 16 + sizeof(int);

        public readonly ArchiveKey2 Partition;

        public readonly int Revision;

        /// <summary>
        /// Gives the same result as Equals(object): false for null or a non-ArchiveKey, otherwise
        /// partition and revision must both match.
        /// </summary>
        public bool EqualsKey(object obj)
        {
            if (!(obj is ArchiveKey))
            {
                return false;
            }

            ArchiveKey other = (ArchiveKey)obj;
            return
                Partition.Equals(other.Partition) &&
                Revision.Equals(other.Revision);
        }

        public bool Equals(ArchiveKey other)
        {
            return
                Partition.Equals(other.Partition) &&
                Revision.Equals(other.Revision);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ArchiveKey))
            {
                return false;
            }

            return Equals((ArchiveKey)obj);
        }

        public override int GetHashCode()
        {
            // The revision is left out here, which is consistent with Equals because equal keys
            // always have equal partitions.
            return Partition.GetHashCode();
        }

        /// <summary>
        /// Gets a list of all the index description version pairs of a given partiton description.
        /// </summary>
        public static List<ArchiveKey> CreateRevisions(ArchiveKey2 partitionDescription)
        {
            List<ArchiveKey> indexDescriptions = new List<ArchiveKey>();

            // Produces exactly three keys, revisions 0, 1 and 2; for partition P the list is
            // (P,0), (P,1), (P,2).
            for (int currentVersion = 0; currentVersion < 3; currentVersion++)
            {
                indexDescriptions.Add(new ArchiveKey(partitionDescription, currentVersion));
            }

            return indexDescriptions;
        }
    }
}
