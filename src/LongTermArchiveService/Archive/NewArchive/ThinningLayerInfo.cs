/*
 * Immutable pairing of an internal media description with a minimum archive time, both fixed at
 * construction.
 */
using System;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class ThinningLayerInfo
    {
        public readonly MediaDescriptionInternal MediaDescriptionInternal;
        public readonly DateTime MinArchiveTime;

        public ThinningLayerInfo(MediaDescriptionInternal mediaDescriptionInternal, DateTime minArchiveTime)
        {
            MediaDescriptionInternal = mediaDescriptionInternal;
            MinArchiveTime = minArchiveTime;
        }
    }
}
