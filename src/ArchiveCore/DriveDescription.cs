/*
 * Immutable drive key made of an archive type, a media type and a Guid, with value equality over
 * all three fields and a hash taken from the Guid alone.
 */
using System;

namespace ArchiveCore
{
    public struct DriveDescription : IEquatable<DriveDescription>
    {
        public readonly LongTermArchiveService.Archive.NewArchive.ArchiveTypes ArchiveType;
        public readonly LongTermArchiveService.Archive.NewArchive.MediaTypes MediaType;
        public readonly Guid Identifier;

        public DriveDescription(LongTermArchiveService.Archive.NewArchive.ArchiveTypes archiveType, LongTermArchiveService.Archive.NewArchive.MediaTypes mediaType, Guid identifier)
        {
            ArchiveType = archiveType;
            MediaType = mediaType;
            Identifier = identifier;
        }

        /// <summary>
        /// Equal only when all three fields match; the Guid is compared last.
        /// </summary>
        public bool Equals(DriveDescription other) {
            if (ArchiveType.Equals(other.ArchiveType) && MediaType.Equals(other.MediaType)) {
                Guid guid = Identifier;
                return guid.Equals(other.Identifier);
            }
            return false;
        }

        public override bool Equals(object obj) {
            // Null and objects of any other type compare unequal.
            if (!(obj is DriveDescription)) {
                return false;
            }
            return Equals((DriveDescription)obj);
        }

        public override int GetHashCode() {
            // Consistent with Equals because equal instances share a Guid; descriptions that
            // differ only in type hash alike.
            return Identifier.GetHashCode();
        }
    }
}
