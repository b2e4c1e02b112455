/*
 * Picks a write buffer size for a drive from its type. A configured positive size is used for
 * every drive; otherwise network drives get 2 MiB and other drives 1 byte. Any failure to inspect
 * the drive falls back to the fixed-drive size and is logged as an error.
 */
using System;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class DriveWriteBufferSizeCalculator
    {
        private readonly int _driveWriteBufferSize;
        private const int DefaultFixedDriveWriteBufferSize = 1;//Default size for fixed drive
        private const int DefaultNetworkDriveWriteBufferSize = 2 * 1024 * 1024;//Default size for network drive

        public DriveWriteBufferSizeCalculator(int driveWriteBufferSize)
        {
            _driveWriteBufferSize = driveWriteBufferSize;
        }

        public int CalculateWriteBufferSize(string driveName)
        {
            // Both sizes collapse to the configured value when it is positive; with 0 or a
            // negative value they split into 1 and 2 * 1024 * 1024 = 2097152.
            int fixedDriveWriteBufferSize = _driveWriteBufferSize <= 0 ? DefaultFixedDriveWriteBufferSize : _driveWriteBufferSize;
            int networkDriveWriteBufferSize = _driveWriteBufferSize <= 0 ? DefaultNetworkDriveWriteBufferSize : _driveWriteBufferSize;

            int result;
            try
            {
                var driveInfo = new System.IO.DriveInfo(driveName);
                if (!driveInfo.IsReady)
                {
                    ArchiveLogger.InfoLog.LogError($"Can't determinate optimal write buffer size for drive {driveName}. Drive is not ready. Setup {fixedDriveWriteBufferSize} bytes");
                    // Returns before the info log below, so a drive that is not ready is reported
                    // only by the error line.
                    return fixedDriveWriteBufferSize;
                }
                result = driveInfo.DriveType == System.IO.DriveType.Network ? networkDriveWriteBufferSize : fixedDriveWriteBufferSize;
            }
            catch (Exception)
            {
                ArchiveLogger.InfoLog.LogError($"Error: can't determinate optimal write buffer size for drive {driveName}. Setup {fixedDriveWriteBufferSize} bytes");
                result = fixedDriveWriteBufferSize;
            }

            ArchiveLogger.InfoLog.LogInfo($"For drive {driveName} was determinated write buffer in {result} bytes");
            return result;
        }
    }
}
