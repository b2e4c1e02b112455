/*
 * FrameEntry adapts an ArchiveFrame as an archive entry, copying the frame's time and stream id.
 * DefaultFrameRateProvider reports 30 for every stream.
 */
using System;
using System.Collections.Concurrent;

namespace ArchiveFrames
{
    public class FrameEntry : ArchiveEntryBase
    {
        public readonly ArchiveFrame Frame;

        public FrameEntry(ArchiveFrame frame) : base(frame.FrameInfo.Time,
            frame.Metadata.StreamId)
        {
            Frame = frame;
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public override void Dispose()
        {
        }
    }

    public class DefaultFrameRateProvider : IFrameRateProvider
    {
        public double GetFrameRate(Guid streamId)
        {
            return 30d;
        }
    }
}
