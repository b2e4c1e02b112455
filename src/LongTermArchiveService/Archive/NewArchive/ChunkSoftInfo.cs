/*
 * An immutable internal record that links a chunk's internal media description to its time and to
 * whether it depends on other chunks.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class ChunkSoftInfo
    {
        public readonly bool IsDependent;
        public readonly DateTime ChunkTimeUtc;
        public readonly MediaDescriptionInternal MediaDescriptionInternal;

        public ChunkSoftInfo(MediaDescriptionInternal mediaDescriptionInternal, bool isDependent, DateTime chunkTimeUtc)
        {
            MediaDescriptionInternal = mediaDescriptionInternal;
            IsDependent = isDependent;
            ChunkTimeUtc = chunkTimeUtc;
        }
    }
}
