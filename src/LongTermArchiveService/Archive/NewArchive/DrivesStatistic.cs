/*
 * Keeps a running total of bytes created per drive under a single lock. A drive never reported
 * reads as 0, and ClearAllStatistics resets every total.
 */
using System;
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class DrivesStatistic : IDrivesStatistic
    {
        /// <summary>
        /// Keyed by drive id; an entry appears on the first AddCreatedBytes for that drive.
        /// </summary>
        private readonly Dictionary<Guid, long> _driveOnBytesCreatedMap = new Dictionary<Guid, long>();
        private readonly object _objLocker = new object();

        public long GetTotalCreatedBytes(Guid driveId)
        {
            lock (_objLocker)
            {
                if (!_driveOnBytesCreatedMap.TryGetValue(driveId, out long totalBytes))
                {
                    totalBytes = 0;
                }
                return totalBytes;
            }
            
        }

        public void AddCreatedBytes(Guid driveId, long createdBytes)
        {
            lock (_objLocker)
            {
                if (!_driveOnBytesCreatedMap.TryGetValue(driveId, out long totalBytes))
                {
                    totalBytes = 0;
                }
                // Accumulates, so calls of 100 and then 50 bytes for one drive leave 150; the sum
                // is plain long addition.
                _driveOnBytesCreatedMap[driveId] = totalBytes + createdBytes;
            }
        }

        public void ClearAllStatistics()
        {
            lock (_objLocker)
            {
                _driveOnBytesCreatedMap.Clear();
            }
        }
    }
}
