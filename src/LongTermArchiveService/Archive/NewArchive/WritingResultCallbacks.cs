/*
 * Holds two callbacks, one invoked on a frame write error and one on a successful save taking a
 * Guid, media type and int.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    public class WritingResultCallbacks
    {
        public readonly Action FrameWriteError;
        public readonly Action<Guid, MediaTypes, int> FrameSuccessSaved;
        public WritingResultCallbacks(
            Action frameWriteError,
            Action<Guid, MediaTypes, int> frameSuccessSaved
            )
        {
            FrameWriteError = frameWriteError;
            FrameSuccessSaved = frameSuccessSaved;
        }
    }
}
