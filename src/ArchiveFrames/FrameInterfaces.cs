/*
 * Contracts for converting raw real-time frames into archive frames, emitting read results to
 * targets, opening and positioning archive sources, and supplying a frame rate for each stream.
 */
using System;
using System.Collections.Concurrent;

namespace ArchiveFrames
{
    public interface IFrameFilter
    {
        bool TryConvert(LongTermArchiveService.Archive.RealTimeFrameProviding.RawFrameWrapper rawFrame,
            out ArchiveFrame frame);
    }

    internal interface IFrameSink
    {
        void Emit(ArchiveTarget target, ReadResult result);
    }

    public interface IArchiveSource
    {
        ArchiveSearchBase<ArchiveNode> OpenAt(ArchiveNode node, bool takeKeyFrame);

        long GetPosition(Guid streamId);

        ArchiveSourceInfo GetInfo();
    }

    public interface IFrameRateProvider
    {
        double GetFrameRate(Guid streamId);
    }
}
