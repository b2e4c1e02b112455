/*
 * Gives a ChunksQueue per MediaDescription, a check for whether a description has one, and the
 * summed count over all queues.
 */
using System.Collections.Concurrent;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IQueuesStorage
    {
        int GetQueuesCountSum();
        ChunksQueue GetQueue(MediaDescription mediaDescription);
        bool ContainsKey(MediaDescription mediaDescription);
    }
}
