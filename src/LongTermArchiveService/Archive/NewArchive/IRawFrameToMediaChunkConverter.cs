/*
 * Tries to turn a raw frame wrapper into a MediaChunk, giving the chunk through an out parameter
 * and success as a bool.
 */
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace LongTermArchiveService.Archive.NewArchive
{
    public interface IRawFrameToMediaChunkConverter
    {
        bool TryConvert(RawFrameWrapper frame, out MediaChunk chunk);
    }
}
