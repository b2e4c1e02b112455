/*
 * Decides how many bytes the archive may still write to each drive. It combines the free space the
 * drive reports, the drive's keep-free and maximum-storage limits, space held by an external
 * archive, and a running per-drive count of bytes this archive has written. Callers keep that
 * count current through AddStorageBytes and DelStorageBytes. The limit values are copied once from
 * each drive at construction. The calculator returns either zero or an amount large enough for the
 * requested file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Used get size of free space, and how much used by current Archive application.
    /// </summary>
    internal class AvailableSpaceCalculator : IAvailableSpaceCalculator
    {
        /// <summary>
        /// Carries the drive's limit values plus a running byte counter for this archive.
        /// </summary>
        private class StorageDriveInfoForCalc : StorageDriveInfo
        {
            /// <summary>
            /// Starts at zero; AddStorageBytes and DelStorageBytes change it under _objLocker.
            /// </summary>
            public long CurrentStorageBytes;

            public StorageDriveInfoForCalc(StorageDriveInfo storageDriveInfo)
                : base(storageDriveInfo.DriveId, storageDriveInfo.StoragePath, storageDriveInfo.KeepFreeBytes, storageDriveInfo.MaxStorageBytes,
                       storageDriveInfo.OneFileLengthInBytes, storageDriveInfo.EmergencyDrive, false, 10)
            {
            }
        }

        /// <summary>
        /// Built in the same order as _storageDrives, one entry per drive.
        /// </summary>
        private readonly List<StorageDriveInfoForCalc> _storageDrivesInfo;
        private readonly List<IStorageDrive> _storageDrives;

        private readonly object _objLocker = new object();

        public AvailableSpaceCalculator(IEnumerable<IStorageDrive> storageDrives)
        {
            if(storageDrives == null)
            {
                throw new ArgumentNullException("storageDrives");
            }

            _storageDrivesInfo = new List<StorageDriveInfoForCalc>();
            this._storageDrives = new List<IStorageDrive>();
            foreach (IStorageDrive storageDrive in storageDrives)
            {
                _storageDrivesInfo.Add(new StorageDriveInfoForCalc(storageDrive.StorageDriveInfo));
                this._storageDrives.Add(storageDrive);
            }
        }

        public long GetArchiveSizeOnDriveInBytes(Guid driveId)
        {
            // First throws InvalidOperationException when no drive has this id.
            var resultObj = _storageDrivesInfo.First(storageDriveInfo => storageDriveInfo.DriveId == driveId); ;
            return resultObj.CurrentStorageBytes;
        } // GetArchiveSizeOnDriveInBytes

        /// <summary>
        /// Compute the available disk space within the limitations set by the keepFreeBytes and maxStorageBytes of storageDrive
        /// Note that the amount of available space cannot be less than the size of the file fileSize (i.e., the guaranteed value is the size of the file to write, if it fits, otherwise 0)
        /// </summary>
        /// <param name="storageDrive"></param>
        /// <param name="fileSize"></param>
        /// <returns></returns>
        public DriveAvailableSpaceResult CalculateTotalAvailableFreeSpace(IStorageDrive storageDrive, long fileSize)
        {
            if (storageDrive == null) throw new ArgumentNullException("storageDrive");

            StorageDriveInfoForCalc storageDriveInfo = _storageDrivesInfo.First(s => s.DriveId == storageDrive.StorageDriveInfo.DriveId);

            long availableSpace = 0L;
            long status;
            DelayLog t = new DelayLog(100);
            t.Start("");
            // If this query fails, availableSpace stays 0 and the result carries false.
            var resstatus = storageDrive.TryGetAvailableSpaceInBytes(out status);
            t.Stop("TryGetAvailableSpaceInBytes");
            if (resstatus)
            {
                // Example: 100 GB reported free and 10 GB keep-free gives 100 − 10 − 2 = 88 GB.
                // The value can be negative on a nearly full drive.
                availableSpace = status - storageDriveInfo.KeepFreeBytes - 2147483648;   // 2 Gb is required reserve for change base (defrag)
            }

            lock (_objLocker)
            {
                // Example: a 500 GB maximum, 480 GB already written by this archive and 5 GB held
                // externally leave 15 GB. The smaller of this figure and the free-space figure is
                // used.
                long maxAvailableSpace = storageDriveInfo.MaxStorageBytes - storageDriveInfo.CurrentStorageBytes;
                t.Start("");
                maxAvailableSpace -= storageDrive.ExternalArchiveOccupiedSpace.GetDriveOccupiedBytes();
                t.Stop("GetDriveOccupiedBytes");

                if (maxAvailableSpace < availableSpace)
                {
                    availableSpace = maxAvailableSpace;
                }

                // Example: for a 1 GB file, 0.5 GB of room becomes 0, so a nonzero result always
                // fits the whole file.
                if (availableSpace < fileSize)
                {
                    availableSpace = 0;
                } // при работе с картами требуется гарантия того, что места на диске достаточно.
            }
            return new DriveAvailableSpaceResult(resstatus, availableSpace);
        } // CalculateTotalAvailableFreeSpace

        public bool IsFreeSpaceAvailable()
        {
            List<DriveAvailableSpaceResult> availableSpaceResults = new List<DriveAvailableSpaceResult>();
            foreach (IStorageDrive storageDrive in _storageDrives)
            {
                DriveAvailableSpaceResult result = CalculateTotalAvailableFreeSpace(storageDrive, storageDrive.StorageDriveInfo.OneFileLengthInBytes);
                availableSpaceResults.Add(result);
            }

            // With positive file lengths, each result is 0 or at least one file size, so the sum
            // is above zero exactly when at least one drive can take a file.
            return availableSpaceResults.Sum(x => x.BytesAvailable) > 0;
        }

        public void AddStorageBytes(Guid storageLogicDriveId, long bytesCount)
        {
            foreach (StorageDriveInfoForCalc storageDriveInfo in _storageDrivesInfo)
            {
                // An id matching no drive changes nothing and raises no error.
                if (storageDriveInfo.DriveId == storageLogicDriveId)
                {
                    lock (_objLocker)
                    {
                        storageDriveInfo.CurrentStorageBytes += bytesCount;
                    }
                }
            }
        } // AddStorageBytes

        public void DelStorageBytes(Guid storageLogicDriveId, long bytesCount)
        {
            foreach (StorageDriveInfoForCalc storageDriveInfo in _storageDrivesInfo)
            {
                if (storageDriveInfo.DriveId == storageLogicDriveId)
                {
                    lock (_objLocker)
                    {
                        // Mirrors AddStorageBytes; nothing stops the counter from going below
                        // zero.
                        storageDriveInfo.CurrentStorageBytes -= bytesCount;
                    }
                }
            }
        } // DelStorageBytes
    } // class AvailableSpaceCalculator
} // namespace LongTermArchiveService.Archive.NewArchive
