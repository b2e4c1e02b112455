/*
 * Pairs a chunk queue with the media description it belongs to; both are set once in the
 * constructor, and the queue reference is stored, not copied.
 */
using System.Collections.Concurrent;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class ChunksQueue
    {
        public readonly ConcurrentQueue<MediaChunk> Queue;

        public readonly MediaDescription MediaDescription;

        public ChunksQueue(ConcurrentQueue<MediaChunk> queue, MediaDescription mediaDescription)
        {
            Queue = queue;
            MediaDescription = mediaDescription;
        }
    }
}
