/*
 * Holds encoder settings, with sync and cache on by default, and names a RawFrameWrapper
 * collection type with no added members.
 */
#nullable enable
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace App.Archive
{
    public class EncoderOptions
    {
        public int Level;

        public bool EnableSync = true;

        public bool EnableCache = true;

        public int PrereadChunksSize = 1;
    }

    public class RawFrameCollection : FrameCollectionBase<RawFrameWrapper>
    {}
}
