/*
 * The identity of one stream: its archive type, media type and source id. Two descriptions are
 * equal only when all three fields match. ArchiveStateInfo uses this equality to group and filter
 * entries.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    public struct MediaDescription : IEquatable<MediaDescription>
    {
        public readonly ArchiveTypes ArchiveType;

        public readonly MediaTypes MediaType;

        public readonly Guid SrcId;

        public MediaDescription(ArchiveTypes archiveType, MediaTypes mediaType, Guid srcId)
        {
            ArchiveType = archiveType;
            MediaType = mediaType;
            SrcId = srcId;
        }

        public bool Equals(MediaDescription other)
        {
            return ArchiveType.Equals(other.ArchiveType)
                && MediaType.Equals(other.MediaType)
                && SrcId.Equals(other.SrcId);
        }


        public override bool Equals(object obj)
        {
            if (!(obj is MediaDescription)) return false;
            return Equals((MediaDescription)obj);
        }

        
        /// <summary>
        /// Only SrcId is hashed, which agrees with Equals because equal descriptions share a SrcId.
        /// Descriptions that differ only in type fall into the same hash bucket but still compare
        /// unequal.
        /// </summary>
        public override int GetHashCode()
        {
            return SrcId.GetHashCode();
        }
    
       
    }
}
