/*
 * Tracks archive write throughput and which kinds of drive were written to recently. ProcessChunk
 * adds each chunk to running totals and, once more than 5000 ms have passed since the last sample,
 * turns the growth since then into per-second rates. The rate properties report 0 when no sample
 * was taken within 10000 ms. GetArchiveWritingDriveTypes combines the type bits of drives with a
 * successful write in the last 10 seconds, looked up in the list given to SetStoragesDrives; all
 * state sits behind one lock.
 */
using System;
using System.Collections.Generic;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class WriteStatisticHolder : IWriteStatisticGetter, IWriteStatisticUpdater
    {
        static int ArchiveWriteAverageTimeInMs = 5000;
        private long _writeBytesPerSecond = 0;
        private long _writeVideoFramesPerSecond = 0;
        private long _writeSoundFramesPerSecond = 0;
        private long _totalWrittenBytes = 0;
        private long _totalWrittenVideoFrames = 0;
        private long _totalWrittenSoundFrames = 0;
        /// <summary>
        /// Environment.TickCount of the last byte-rate sample; 0 means no sample yet, which
        /// ProcessChunk treats as a reset.
        /// </summary>
        private int _lastSavedTime = 0;
        private int _lastSavedVideoFramesTime = 0;
        private int _lastSavedSoundFramesTime = 0;
        private long _lastWrittenBytes = 0;
        private long _lastWrittenVideoFrames = 0;
        private long _lastWrittenSoundFrames = 0;

        private readonly object _objLocker = new object();
        private readonly Dictionary<Guid, DateTime> _driveIdToLastSuccessWriteTime = new Dictionary<Guid, DateTime>();
        /// <summary>
        /// Empty until SetStoragesDrives is called, so until then no drive is found and the drive
        /// types come back as None.
        /// </summary>
        private List<IStorageDrive> _storageDrives = new List<IStorageDrive>();
        public long WriteBytesPerSecond
        {
            get
            {
                lock (_objLocker)
                {
                    // A rate older than 2 × 5000 = 10000 ms is stale and reads as 0.
                    return DateTimeUtils.IsTimeOver(_lastSavedTime, ArchiveWriteAverageTimeInMs * 2) ? 0 : _writeBytesPerSecond;
                }
            }
        }

        public long WriteVideoFramesPerSecond
        {
            get
            {
                lock (_objLocker)
                {
                    return DateTimeUtils.IsTimeOver(_lastSavedVideoFramesTime, ArchiveWriteAverageTimeInMs * 2) ? 0 : _writeVideoFramesPerSecond;
                }
            }
        }
        public long WriteSoundFramesPerSecond
        {
            get
            {
                lock (_objLocker)
                {
                    return DateTimeUtils.IsTimeOver(_lastSavedSoundFramesTime, ArchiveWriteAverageTimeInMs * 2) ? 0 : _writeSoundFramesPerSecond;
                }
            }
        }

        public void ProcessChunk(Guid driveId, MediaChunk mediaChunk)
        {
            lock (_objLocker)
            {
                // Every chunk refreshes its drive's last write time, including a chunk that only
                // starts a new sample baseline below.
                _driveIdToLastSuccessWriteTime[driveId] = DateTime.UtcNow;
                int chunkSize = mediaChunk.TotalBytesLength;
                _totalWrittenBytes += chunkSize;
                // Video maps to Picture and every other media type to Sound.
                FrameTypes frameType = mediaChunk.Description.MediaType == MediaTypes.Video ? FrameTypes.Picture : FrameTypes.Sound;

                if (frameType == FrameTypes.Picture)
                {
                    _totalWrittenVideoFrames++;
                }
                else if (frameType == FrameTypes.Sound)
                {
                    _totalWrittenSoundFrames++;
                }

                int currentSavedTime = Environment.TickCount;
                // A zero baseline or a negative difference resets all three baseline times to now
                // and returns without computing rates; the totals above are already updated.
                if (_lastSavedTime == 0 || currentSavedTime - _lastSavedTime < 0)//могло быть переполнение или перезпуск сервера
                {
                    _lastSavedTime = currentSavedTime;
                    _lastSavedVideoFramesTime = currentSavedTime;
                    _lastSavedSoundFramesTime = currentSavedTime;
                    return;
                }

                if ((currentSavedTime - _lastSavedTime) > ArchiveWriteAverageTimeInMs)
                {
                    // Rates use whole seconds from integer division: 70000000 bytes over 7300 ms
                    // divides by 7, giving 10000000 bytes per second. Since this branch needs more
                    // than 5000 ms, the divisor is at least 5.
                    _writeBytesPerSecond = (_totalWrittenBytes - _lastWrittenBytes) / ((currentSavedTime - _lastSavedTime) / 1000);
                
                    // Only the rate for this chunk's frame type is refreshed. The other type keeps
                    // its older baseline, so its next rate spans from its own last sample, which
                    // is never later than _lastSavedTime.
                    if (frameType == FrameTypes.Picture)
                    {
                        _writeVideoFramesPerSecond = (_totalWrittenVideoFrames - _lastWrittenVideoFrames) / ((currentSavedTime - _lastSavedVideoFramesTime) / 1000);
                        _lastSavedVideoFramesTime = currentSavedTime;
                        _lastWrittenVideoFrames = _totalWrittenVideoFrames;
                    }
                    else if (frameType == FrameTypes.Sound)
                    {
                        _writeSoundFramesPerSecond = (_totalWrittenSoundFrames - _lastWrittenSoundFrames) / ((currentSavedTime - _lastSavedSoundFramesTime) / 1000);
                        _lastSavedSoundFramesTime = currentSavedTime;
                        _lastWrittenSoundFrames = _totalWrittenSoundFrames;
                    }
                    
                    _lastSavedTime = currentSavedTime;
                    _lastWrittenBytes = _totalWrittenBytes;
                }
            }
        }

        public ArchiveTypes GetArchiveWritingDriveTypes()
        {
            lock (_objLocker)
            {
                var driverTypesBitsWritingNow = ArchiveTypes.None;
                foreach (var pair in _driveIdToLastSuccessWriteTime)
                {
                    var driveId = pair.Key;
                    // Drives whose last successful write is more than 10 seconds old are skipped.
                    if ((DateTime.UtcNow - pair.Value).TotalSeconds > 10)
                    {
                        continue;
                    }
                    IStorageDrive foundedStorageDrive = _storageDrives.Find(storageDrive => storageDrive.StorageDriveInfo.DriveId.Equals(driveId));
                    if (foundedStorageDrive == null)
                    {
                        continue;
                    }

                    // Bits are ORed, so drives of several types yield a combined flag value.
                    driverTypesBitsWritingNow |= GetBitForDriveType(foundedStorageDrive);
                }

                return driverTypesBitsWritingNow;
            }
        }
        
        private static ArchiveTypes GetBitForDriveType(IStorageDrive foundedStorageDrive)
        {
            // A drive flagged both duplicate and emergency counts as Duplicate; a drive with
            // neither flag counts as Main.
            if (foundedStorageDrive.StorageDriveInfo.DuplicateDrive)
            {
                return ArchiveTypes.Duplicate;
            }
            if (foundedStorageDrive.StorageDriveInfo.EmergencyDrive)
            {
                return ArchiveTypes.Reserved;
            }
            return ArchiveTypes.Main;
        }

        public void SetStoragesDrives(List<IStorageDrive> storageDrives)
        {
            lock (_objLocker)
            {
                // The list reference is stored, not copied, so later changes to that list are seen
                // here.
                _storageDrives = storageDrives;
            }
        }
    }
}
