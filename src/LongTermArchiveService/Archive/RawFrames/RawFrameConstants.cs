/*
 * Holds two integer constants for frame dependency handling. The class is abstract, so it cannot
 * be instantiated.
 */
namespace LongTermArchiveService.Archive.RawFrames
{
    public abstract class RawFrameConstants
    {
        public const int MaxGov = 350;
        public const int MinimalDependenciesCountForDecodingStreamWithBFrames = 4;
    }
}
