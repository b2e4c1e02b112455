/*
 * Checks whether a drive is available within a time limit, and computes a free-space threshold
 * rounded down to whole thousands of megabytes.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace LongTermArchiveService.Archive.Archiving
{
    public static class DriveInfoHelper
    {
        private const int DefaultTimeout = 60000;
        
        /// <summary>
        /// Queries IsReady on a LongRunning task and waits up to timeoutMs, 60 s by default. A
        /// timeout, an exception or a drive that is not ready all return false; a task that times
        /// out is left running.
        /// </summary>
        public static bool IsDriveReady(DriveInfo driveInfo, int timeoutMs = DefaultTimeout)
        {
            var checkDriveHelper = new Task<bool>(() =>
            {
                try
                {
                    return driveInfo.IsReady;
                }
                catch (Exception ex)
                {
                    CynobexLogMgr.LogException(ex, "Error checking disk availability");
                    return false;
                }
            }, TaskCreationOptions.LongRunning);

            try
            {
                checkDriveHelper.Start();
                if (checkDriveHelper.Wait(timeoutMs) == false)
                {
                    return false;
                }

                return checkDriveHelper.Result;
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error starting and waiting for the work of Taimaut Towns.");
                return false;
            }
        }

        public static bool IsDriveUsualAndIsReady(DriveInfo driveInfo, int timeoutMs = DefaultTimeout)
        {
            // Only fixed and network drives qualify; any other type returns false without querying
            // readiness.
            return (driveInfo.DriveType == DriveType.Fixed ||
                    driveInfo.DriveType == DriveType.Network) && IsDriveReady(driveInfo, timeoutMs);
        }

        public static int CalculateRoundedMinDriveFreeSpace(int totalDriveSizeInMb, int percentOfTotal)
        {
            // Long arithmetic avoids int overflow, and integer division rounds down to whole
            // thousands: 123456 MB at 10% gives 12345, which becomes 12000.
            return (int)(((long)totalDriveSizeInMb * (long)percentOfTotal / 100 / 1000) * 1000);
        }
    }
}
