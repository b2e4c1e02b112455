/*
 * Checks whether a drive can be used without letting a stalled drive block the caller past a time
 * limit.
 */
using LongTermArchiveService.Archive.Archiving;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ArchiveCatalog
{
    public static class DriveHelper
    {
        public static bool WaitForDriveReady(DriveInfo driveInfo, int timeout = 60000)
        {
            // The IsReady read runs on its own long-running task so the caller waits at most
            // timeout milliseconds (default 60000, one minute).
            Task<bool> task = new Task<bool>(() =>
            {
                try
                {
                    return driveInfo.IsReady;
                }
                catch (Exception ex)
                {
                    ArchiveLog.LogError(ex, "Error checking disk availability");
                    return false;
                }
            }, TaskCreationOptions.LongRunning);

            try
            {
                task.Start();
                if (!task.Wait(timeout))
                {
                    // On timeout the task is left running and the drive is reported unavailable.
                    return false;
                }
                return task.Result;
            }
            catch (Exception ex)
            {
                ArchiveLog.LogError(ex, "Error starting and waiting for the work of Taimaut Towns.");
                return false;
            }
        }

        public static bool IsLocalOrNetworkDriveAvailable(DriveInfo driveInfo, int timeout = 60000)
        {
            // Only fixed and network drives qualify; other drive types return false at once
            // without waiting.
            return (driveInfo.DriveType == DriveType.Fixed || driveInfo.DriveType == DriveType.Network) && WaitForDriveReady(driveInfo, timeout);
        }

        public static int CalculatePercentSize(int totalSize, int percent)
        {
            // Multiplies in long to avoid int overflow, then truncates to a multiple of 1000.
            // Example: 123456 at 50% gives 6172800 / 100 = 61728, / 1000 = 61, * 1000 = 61000.
            return (int)((long)totalSize * percent / 100 / 1000 * 1000);
        }
    }
}
