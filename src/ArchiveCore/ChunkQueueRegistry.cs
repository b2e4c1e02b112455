/*
 * Keeps one concurrent status queue per drive description, created on first request and handed out
 * wrapped in a QueueHandle together with its key.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
namespace ArchiveCore
{
    internal class ChunkQueueRegistry : ChunkQueueBase
    {
        private readonly ConcurrentDictionary<DriveDescription, ConcurrentQueue<ArchiveStatus>> queues = new ConcurrentDictionary<DriveDescription, ConcurrentQueue<ArchiveStatus>>();

        public int CountQueuedItems()
        {
            // Counts are read while other threads may still enqueue or dequeue, so the sum is only
            // a momentary total.
            return queues.Sum(slimQueue => slimQueue.Value.Count);
        }
        
        public QueueHandle GetQueueFor(DriveDescription description)
        {
            return new QueueHandle(queues.GetOrAdd(description, CreateQueue), description);
        }

        private ConcurrentQueue<ArchiveStatus> CreateQueue(DriveDescription description)
        {
            return new ConcurrentQueue<ArchiveStatus>();
        }

        public bool HasQueueFor(DriveDescription description)
        {
            return queues.ContainsKey(description);
        }
    }
}
