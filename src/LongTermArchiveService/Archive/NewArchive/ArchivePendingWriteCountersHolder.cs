/*
 * Tracks how many media chunks are waiting to be written and their total size in bytes, updated
 * through Interlocked. Remove must receive the same chunk as the matching Add, or the byte total
 * drifts.
 */
using System.Threading;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class ArchivePendingWriteCountersHolder : Archiving.IArchivePendingWriteCounters
    {
        private int _writePendingCount;
        private long _writePendingInBytes;

        public int WritePendingCount => _writePendingCount;

        /// <summary>
        /// Truncated to whole megabytes: 3,670,016 bytes is 3.5 MB and reports 3.
        /// </summary>
        public int WritePendingInMbytes => (int)(_writePendingInBytes / 1024d / 1024d);

        /// <summary>
        /// Returns true when either measure is higher, so two holders can each be Greater than the
        /// other: one with more chunks, the other with more megabytes.
        /// </summary>
        public bool Greater(Archiving.IArchivePendingWriteCounters archivePendingWriteCounters)
        {
            return WritePendingCount > archivePendingWriteCounters.WritePendingCount ||
                   WritePendingInMbytes > archivePendingWriteCounters.WritePendingInMbytes;
        }

        public void Add(MediaChunk mediaChunk)
        {
            Interlocked.Increment(ref _writePendingCount);
            Interlocked.Add(ref _writePendingInBytes, mediaChunk.TotalBytesLength);
        }

        public void Remove(MediaChunk mediaChunk)
        {
            Interlocked.Decrement(ref _writePendingCount);
            Interlocked.Add(ref _writePendingInBytes, -mediaChunk.TotalBytesLength);
        }
    }
}
