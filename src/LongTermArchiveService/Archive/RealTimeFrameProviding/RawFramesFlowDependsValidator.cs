/*
 * Checks a stream of frames one at a time, remembering the previous frame's id and dependency
 * count. It throws DependenciesException when a dependent frame does not continue that chain.
 */
using LongTermArchiveService.Archive.Frames;
using Serilog;

namespace LongTermArchiveService.Archive.RealTimeFrameProviding
{
    public class RawFramesFlowDependsValidator
    {
        private readonly string _valiatorName;
        private FrameId? _prevFrameId;
        private int _prevDependenciesCount;

        public FrameId? PrevFrameId => _prevFrameId;

        public RawFramesFlowDependsValidator(string valiatorName)
        {
            _valiatorName = valiatorName;
        }

        public void ValidateNextFrame(RawFrameWrapper frame)
        {
            // A frame with no dependencies starts a new chain and always passes. A dependent frame
            // needs an earlier frame, must name it as PrevFrameId and must have exactly one more
            // dependency: counts 0, 1, 2 pass, while 0, 2 fails check (3).
            if (frame.DependenciesCount > 0)
            {
                if (!_prevFrameId.HasValue)
                {
                    throw new DependenciesException($"Error in frame dependencies (1) : {_valiatorName}");
                }

                if (frame.PrevFrameId != _prevFrameId.Value)
                {
                    throw new DependenciesException(
                        $"Error in dependencies in CreateMediaChunk (2) : {_valiatorName}");
                }

                if (frame.DependenciesCount != _prevDependenciesCount + 1)
                {
                    throw new DependenciesException(
                        $"Error in dependencies in CreateMediaChunk (3) : {_valiatorName}");
                }
            }

            // This state is only reached when the frame passes, so a rejected frame leaves the
            // previous one as the reference.
            _prevFrameId = frame.Id;
            _prevDependenciesCount = frame.DependenciesCount;
        }
    }
}
