/*
 * Orders drives for writing by building a DriveAllocation per drive from its writer's load, its
 * share of configured capacity and of free space, and a flag comparing its writer's free size with
 * the average, then sorting those entries. Also holds a quota check and a timestamp lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Archive.NewArchive;
namespace ArchiveCore
{
    internal class DriveSpaceBalancer
    {
        public static bool HasAvailableSpace(DriveQuota restoreSetting, bool checkSize = false)
        {
            // Passing checkSize as true skips the MaxSizeBytes test, leaving only IsEnabled.
            return restoreSetting.IsEnabled && (checkSize || restoreSetting.MaxSizeBytes > 0);
        }

        public static List<DriveRecord> ComputeDriveAllocation(List<DriveRecord> drives, List<DriveWriter> fileWriters, OccupancyProvider driveFreeSpaceManager)
        {
            double driveMaxStorageBytesSum = 0;
            double driveFreeSpaceBytesSum = 0;
            double freeSizeForWritersSum = 0;
            var fileWriterFreeSizeDictionary = new Dictionary<Guid, int>();
            foreach (var drive in drives)
            {
                driveMaxStorageBytesSum += drive.GetSettings().MaxStorageBytes;
                driveFreeSpaceBytesSum += driveFreeSpaceManager.GetFreeSpaceBytes(drive.GetSettings().DriveId);
                // Each drive needs a writer with the same drive id, or First throws; a repeated
                // drive id makes Dictionary.Add throw.
                var freeSize = fileWriters.First(writer => writer.GetDriveId() == drive.GetSettings().DriveId).GetFreeSize();
                freeSizeForWritersSum += freeSize;
                fileWriterFreeSizeDictionary.Add(drive.GetSettings().DriveId, freeSize);
            }
            var driveInfos = new List<DriveAllocation>();
            foreach (var drive in drives)
            {
                var id = drive.GetSettings().DriveId;
                var driveMaxStorageBytesRatio = SafeDivide(drive.GetSettings().MaxStorageBytes, driveMaxStorageBytesSum);
                var driveFreeSpaceBytesRatio = SafeDivide(driveFreeSpaceManager.GetFreeSpaceBytes(id), driveFreeSpaceBytesSum);
                // True when this writer's share of total writer free size exceeds the average
                // share 1/count and that total is above 1000. Example: writers with 3000 and 1000
                // give shares 0.75 and 0.25 against 0.5, so only the first is flagged.
                var driveFull = SafeDivide(fileWriterFreeSizeDictionary[id], freeSizeForWritersSum) > SafeDivide(freeSizeForWritersSum / drives.Count, freeSizeForWritersSum) && freeSizeForWritersSum > 1000;
                var writer = fileWriters.First(writer => writer.GetDriveId() == drive.GetSettings().DriveId);
                var driveInfo = new DriveAllocation(drive, writer.GetLoad(), driveMaxStorageBytesRatio,
                    driveFreeSpaceBytesRatio, driveFull);
                driveInfos.Add(driveInfo);
            }
            // The resulting order comes from DriveAllocation's own comparison.
            driveInfos.Sort();
            return driveInfos.Select(driveInfoForSort => driveInfoForSort.GetDrive()).ToList();
        }

        private static double SafeDivide(double a, double b)
        {
            // A near-zero divisor yields 0 instead of infinity or NaN, for example when every
            // drive reports no free space.
            if (Math.Abs(b) < 1e-9)
            {
                return 0;
            }
            return a / b;
        }

        public static DateTime GetEarlierTimestamp(Guid descriptionId, ArchiveTimestampSource archives)
        {
            DateTime approximateTime01 = DateTime.MinValue;
            // The result is the approximate time found for descriptionId, or DateTime.MinValue
            // when none is found.
            if (!archives.TryGetApproximateTime(descriptionId, out DateTime approximateTime02))
            {
                approximateTime02 = DateTime.MinValue;
            }
            if (approximateTime01 == DateTime.MinValue)
            {
                return approximateTime02;
            }
            if (approximateTime02 == DateTime.MinValue)
            {
                return approximateTime01;
            }
            DateTime? result = DateTimeUtil.GetEarliest(approximateTime01, approximateTime02);
            if (result != null)
            {
                return result.Value;
            }
            return DateTime.MinValue;
        }
    }
}
