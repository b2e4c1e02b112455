/*
 * An immutable summary of the archive held for one media description at one thinning layer: its
 * time range, total size in bytes and depth in days. Every field is set once, by the constructor.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    public class ArchiveDescriptionInfo
    {
        public readonly MediaDescription Description;
        public readonly int ThinningLayer;
        public readonly DateTime MinTimeUtc;
        public readonly DateTime MaxTimeUtc;
        public readonly long TotalArchiveSizeInBytes;
        /// <summary>
        /// This value is stored exactly as given. The constructor does not derive it from
        /// MinTimeUtc and MaxTimeUtc.
        /// </summary>
        public readonly double DeepnessInDays;

        public ArchiveDescriptionInfo(MediaDescription description, int thinningLayer, DateTime minTimeUtc, DateTime maxTimeUtc, long totalArchiveSizeInBytes, double deepnessInDays)
        {
            Description = description;
            ThinningLayer = thinningLayer;
            MinTimeUtc = minTimeUtc;
            MaxTimeUtc = maxTimeUtc;
            TotalArchiveSizeInBytes = totalArchiveSizeInBytes;
            DeepnessInDays = deepnessInDays;
        }
    }
}
