/*
 * A frame wrapper type that adds no members to its base class.
 */
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace LongTermArchiveService.Archive.Gardalor.Common.RawFrames
{
    public class EndOfArchiveFrame : RawFrameWrapper
    {
    }
}
