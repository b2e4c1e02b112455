/*
 * Tracks how many bytes the archive on one logical drive occupies: the constructor starts a
 * background thread that refreshes a cached value every five seconds from the repository, and
 * callers read the last cached value under a lock.
 */
using System;
using System.Threading;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.Util;
namespace ArchiveCore
{
    internal class ExternalArchiveOccupiedSpaceMonitor : IDriveSpaceReader
    {
        private readonly Guid monitoredDriveId;
        private readonly ArchiveRepository repository;
        private long occupiedBytes;
        private readonly object syncRoot = new object();

        public ExternalArchiveOccupiedSpaceMonitor(Guid driveId, ArchiveRepository filesInfoRepository)
        {
            if (filesInfoRepository == null)
            {
                throw new ArgumentNullException("filesInfoRepository");
            }
            monitoredDriveId = driveId;
            repository = filesInfoRepository;
            // The thread starts before any value is computed, so GetDriveOccupiedBytes returns 0
            // until the first pass finishes.
            ThreadWrapper.Run(MonitorLoop, string.Format("ExternalArchiveOccupiedSpace drive={0}", monitoredDriveId));
        }

        public long GetDriveOccupiedBytes()
        {
            long result;
            // The lock keeps a read of the 64-bit value from seeing a half-written update.
            lock (syncRoot)
            {
                result = occupiedBytes;
            }
            return result;
        }

        private void MonitorLoop(ThreadArgs threadArgs)
        {
            try
            {
                while (threadArgs.IsNotCanceled)
                {
                    long freeSize = CalculateOccupiedBytes();
                    lock (syncRoot)
                    {
                        occupiedBytes = freeSize;
                    }
                    // The pause bounds how stale the value gets, and cancellation is only noticed
                    // between passes.
                    Thread.Sleep(5000);
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the loop ends the thread; the cached value is set to 0 and
                // stays there.
                lock (syncRoot)
                {
                    occupiedBytes = 0L;
                }
                ArchiveServices.ErrorReporter.LogFatal(ex, string.Format("ExternalArchiveOccupiedSpace drive={0}", monitoredDriveId));
            }
        }

        private long CalculateOccupiedBytes()
        {
            long num = 0L;
            try
            {
                // Only the first matching DriveArchive is counted; a negative size clamps to 0,
                // and a failing lookup is logged and gives 0.
                DriveArchive driveArchive = repository.GetDriveArchives().Find(IsDriveFile);
                if (driveArchive != null)
                {
                    num += driveArchive.OccupiedBytes;
                    if (num < 0L)
                    {
                        num = 0L;
                    }
                }
            }
            catch (Exception ex)
            {
                ArchiveServices.ErrorReporter.LogError(ex, "Error in getdriveoccupiedbytes ().");
            }
            return num;
        }

        private bool IsDriveFile(DriveArchive fileInfo)
        {
            return fileInfo.Location.ArchiveLogicDriveId == monitoredDriveId;
        }
    }
}
