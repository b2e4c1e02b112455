using LongTermArchiveService.Archive.Archiving;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class StorageContainerUtils
    {
        /// <summary>
        /// True only when the drive is available; forceCreateFile then skips the free-bytes check,
        /// so a drive with zero or negative BytesAvailable still qualifies.
        /// </summary>
        public static bool HasSpaceForCreateFile(DriveAvailableSpaceResult availableSpaceResult, bool forceCreateFile = false)
        {
            return availableSpaceResult.IsDriveAvailable && (forceCreateFile || (availableSpaceResult.BytesAvailable > 0));
        }

        //Получить список дисков, отсортированных по очереди записи, затем по текущим пропорциям
        public static List<IStorageDrive> GetSortedDrivesByPendingWriteCountThenCurrentProportions(List<IStorageDrive> allowableDrives, List<IChunksWriter> chunkWriters, IDrivesStatistic drivesStatistic)
        {
            // Sums are doubles so the proportions below divide without integer truncation.
            var sumAllowedDriveMaxStorageBytes = 0d;
            var sumAllowedDriveTotolCreatedBytes = 0d;
            double sumPendingWriteCount = 0;

            //Словарь с количеством элементов в очереди к диску
            var pendingWriteCountDictionary = new Dictionary<Guid, int>();

            foreach (var drive in allowableDrives)
            {
                sumAllowedDriveMaxStorageBytes += drive.StorageDriveInfo.MaxStorageBytes;
                sumAllowedDriveTotolCreatedBytes += drivesStatistic.GetTotalCreatedBytes(drive.StorageDriveInfo.DriveId);

                // First throws if any allowed drive has no matching chunk writer, so every drive
                // in allowableDrives needs a writer with the same DriveId.
                var pendingWriteCount = chunkWriters.First(writer => writer.DriveId == drive.StorageDriveInfo.DriveId).GetPendingWriteCount();
                sumPendingWriteCount += pendingWriteCount;

                // Add throws on a duplicate DriveId, so allowableDrives must not list the same
                // drive twice.
                pendingWriteCountDictionary.Add(drive.StorageDriveInfo.DriveId, pendingWriteCount);
            }

            //Расчет пропорций для каждого диска
            //формула чем занят диск по фактическому объему/выделяемый под работу
            //занятость диска
            var storageDriveInfoList = new List<DriveInfoForSort>();
            // Second pass, because each proportion needs the totals from the first pass.
            foreach (var drive in allowableDrives)
            {
                var driveId = drive.StorageDriveInfo.DriveId;

                double maxBytesProportion = GetProportion(drive.StorageDriveInfo.MaxStorageBytes, sumAllowedDriveMaxStorageBytes);
                double totalCreatedBytesProportion = GetProportion(drivesStatistic.GetTotalCreatedBytes(driveId), sumAllowedDriveTotolCreatedBytes);

                //Расчет "перераспределения" диска------------------------------------------------------------
                //соотношение записи на диск с объемом имеющегося места на диске
                //для ситуации при записи видеопотока должно распределяться равномерно
                //но по каким-то причинам (сетевые задержки или время выполнения -
                //скорость обработки чего-либо на диске)  - значительно отличаются по объемам
                //на диске, что приводит к быстрому заполнению диска на котором большая часть очереди

                //текущий процент заполнения очереди к заданному объему
                var pendingWriteCount = pendingWriteCountDictionary[driveId];
                // Share of all pending writes on this drive, e.g. 600 of 1500 pending gives 0.4.
                var pendingCountProportion = GetProportion(pendingWriteCount, sumPendingWriteCount);
                //предел заполнения для балансировки текущей очереди записи
                var pendingCountMaxProportion = GetProportion(sumPendingWriteCount / allowableDrives.Count, sumPendingWriteCount);
                //если предыдущие вычисления показали, что диск перегружен, 
                //то он располагается в конце для записи
                bool needPostDistribution = pendingCountProportion > pendingCountMaxProportion && sumPendingWriteCount > 1000;
                //Расчет "перераспределения" диска------------------------------------------------------------

                var chunkWriter = chunkWriters.First(writer => writer.DriveId == drive.StorageDriveInfo.DriveId);

                // Order is decided by DriveInfoForSort's comparison when the list is sorted, using
                // these values and the writer's terminated flag.
                DriveInfoForSort driveInfoForSort = new(drive, chunkWriter.IsTerminated, maxBytesProportion, totalCreatedBytesProportion, needPostDistribution);
                storageDriveInfoList.Add(driveInfoForSort);
            }

            //сортировка
            storageDriveInfoList.Sort();
            //выбор дисков
            var sortedDrives = storageDriveInfoList.Select(driveInfoForSort => driveInfoForSort.StorageDrive).ToList();
            return sortedDrives;
        }

        //Значение пропорций
        private static double GetProportion(double numerator, double denominator)
        {
            // Returns 0 for a near-zero denominator, so an empty total (no capacity, nothing
            // created, no queue) gives zero proportions instead of NaN or infinity.
            if (System.Math.Abs(denominator) < 1e-09) return 0;
            return numerator / denominator;
        }

        //Получить самое раннее время в архиве
        public static DateTime GetMinArchiveTimeOnDrive(Guid driveId, IFilesCache filesCache)
        {
            // minTimeFromDB is always MinValue here, so the method returns the cache value, or
            // MinValue if the cache has none.
            DateTime minTimeFromDB = DateTime.MinValue;

            DateTime minTimeFromCache;
            if (!filesCache.TryGetMinTimeOnDrive(driveId, out minTimeFromCache))
            {
                minTimeFromCache = DateTime.MinValue;
            }

            if (minTimeFromDB == DateTime.MinValue) return minTimeFromCache;
            if (minTimeFromCache == DateTime.MinValue) return minTimeFromDB;

            var minDateTime = DateTimeUtils.GetMinDateTime(minTimeFromDB, minTimeFromCache);
            return minDateTime == null ? DateTime.MinValue : minDateTime.Value;
        }
    }
}
