/*
 * Gives the link cache first-in, first-out eviction. Each admitted file is queued together with
 * its links byte length. Eviction drops the oldest fifth of the queue, at least one entry, reports
 * each removed length to the subclass and removes that file's links through the keeper.
 */
using System;
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal struct FileWithLength
    {
        public readonly System.IntPtr FilePtr;
        /// <summary>
        /// Recorded at admission so that eviction reports exactly the length that UpdateState added
        /// for this file.
        /// </summary>
        public readonly int FileLinksLength;

        public FileWithLength(System.IntPtr filePtr, int fileLinksLength)
        {
            FilePtr = filePtr;
            FileLinksLength = fileLinksLength;
        }
    }

    abstract class CacheManagerQueue : CacheManagerBase
    {
        private readonly Queue<FileWithLength> _queue = new Queue<FileWithLength>();

        protected CacheManagerQueue(IFilesKeeper filesKeeper) : base(filesKeeper)
        {
        }

        protected override void DeleteOldCachedFiles()
        {
            // An empty queue has nothing to evict, so the caller's second admission check sees
            // unchanged state.
            if (_queue.Count == 0)
                return;
            // Example: 12 queued entries give 12 / 5 = 2 evictions; 3 entries give 0, which is
            // raised to 1.
            int filesToDecachedCount = Math.Max(_queue.Count / 5, 1);
            for (int i = 0; i < filesToDecachedCount; i++)
            {
                FileWithLength fileWithLength = _queue.Dequeue();
                UpdateState(fileWithLength.FileLinksLength, false);
                ZeroFileLinks(fileWithLength.FilePtr);
            }       
        }

        protected abstract void UpdateState(int fileLinksLength, bool isAdd);

        protected override void Add(FileWithPtr fileWithPtr, FileLinks cachedFileLinks)
        {
            FileWithLength fileWithLength = new FileWithLength(
                fileWithPtr.IntPtr, cachedFileLinks.ToBytesLength);
            _queue.Enqueue(fileWithLength);
            // The state is updated only after the entry is queued, so every byte counted has a
            // queue entry that will later subtract it.
            UpdateState(fileWithLength.FileLinksLength, true);
        }
    }
}
