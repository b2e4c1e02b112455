/*
 * Small carrier types for the archive code. WritingResult pairs a writing status with its details.
 * FrameQueueContext keeps a concurrent frame queue together with the node that is passed in beside
 * it.
 */
using System.Collections.Concurrent;
using System.ServiceModel;
using NewArchive = LongTermArchiveService.Archive.NewArchive;

namespace ArchiveFrames
{
    internal struct WritingResult
    {
        public readonly NewArchive.WritingStatuses Status;
        public readonly WritingDetails Details;

        /// <summary>
        /// This overload fills Details with a newly constructed WritingDetails instead of leaving
        /// it as the default.
        /// </summary>
        public WritingResult(NewArchive.WritingStatuses status) : this(status, new WritingDetails())
        {
        }

        public WritingResult(NewArchive.WritingStatuses status, WritingDetails details)
        {
            Status = status;
            Details = details;
        }
    }

    internal class FrameQueueContext
    {
        public readonly ConcurrentQueue<ArchiveFrame> queue;
        public readonly ArchiveNode notifier;

        public FrameQueueContext(ConcurrentQueue<ArchiveFrame> frameQueue, ArchiveNode frameNotifier)
        {
            queue = frameQueue;
            notifier = frameNotifier;
        }
    }
}
