/*
 * Applies the chunk-with-dependencies pairing to raw frame wrappers.
 */
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace LongTermArchiveService.Archive.NewArchive
{
    public class RawFrameWithDependencies: MediaChunkWithDependenciesBase<RawFrameWrapper>
    {
    }
}
