/*
 * Gathers per-drive work statistics: how often a drive was put in low priority, how many gigabytes
 * were created on it, and its minimum archive time. The two counting methods first check whether
 * the 10000 ms log period has passed. If so, all three tables go to the work log in one message
 * and are then cleared, so each message covers only the time since the previous one. Setting the
 * minimum archive time does not trigger that check, so those values appear only once a counting
 * call comes next.
 */
using System;
using System.Collections.Generic;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class DrivesWorkStatistic : IDrivesWorkStatistic
    {
        private const int WriteLogsPeriodMs = 10000;
        private readonly SortedDictionary<Guid, int> _driveToTimesInLowPriority = new SortedDictionary<Guid, int>();
        private readonly SortedDictionary<Guid, double> _driveToWritedGb = new SortedDictionary<Guid, double>();
        private readonly SortedDictionary<Guid, DateTime> _driveToMinArchiveTime = new SortedDictionary<Guid, DateTime>();
        private readonly object _objLocker = new object();

        /// <summary>
        /// Tick count of the last dump, starting at construction; passed by reference to
        /// DateTimeUtils.IsTimeOverRef.
        /// </summary>
        private int _lastClearDictionariesTicks = Environment.TickCount;

        public void DriveWasInLowPriorityOneTime(Guid driveId)
        {
            lock (_objLocker)
            {
                WriteLogsAndClearCurrentStats();
                
                if (!_driveToTimesInLowPriority.TryGetValue(driveId, out int timesInLowPriority))
                {
                    timesInLowPriority = 0;
                }
                _driveToTimesInLowPriority[driveId] = timesInLowPriority + 1;
            }

        }

        public void AddCreateBytesOnDrive(Guid driveId, long bytesCreated)
        {
            lock (_objLocker)
            {
                WriteLogsAndClearCurrentStats();

                if (!_driveToWritedGb.TryGetValue(driveId, out double totalGigabytes))
                {
                    totalGigabytes = 0;
                }
                // Bytes become gibibytes by three divisions by 1024, so 536870912 bytes adds 0.5.
                _driveToWritedGb[driveId] = totalGigabytes + bytesCreated / 1024.0 / 1024.0 / 1024.0;
            }

        }

        public void SetMinArchiveTimeOnDrive(Guid driveId, DateTime minArchiveTime)
        {
            lock (_objLocker)
            {
                _driveToMinArchiveTime[driveId] = minArchiveTime;
            }
        }

        private void WriteLogsAndClearCurrentStats()
        {
            if (!DateTimeUtils.IsTimeOverRef(ref _lastClearDictionariesTicks, WriteLogsPeriodMs))
            {
                return;
            }

            // Callers already hold this lock; Monitor locks are reentrant, so taking it again on
            // the same thread does not block.
            lock (_objLocker)
            {
                string resultLogString = "drive Id - Times In Low Priority:" + Environment.NewLine;

                foreach (var pair in _driveToTimesInLowPriority)
                {
                    resultLogString += ($"{pair.Key} - {pair.Value}") + Environment.NewLine;
                }

                resultLogString += Environment.NewLine;
                resultLogString += "drive Id - writed GB" + Environment.NewLine;

                foreach (var pair in _driveToWritedGb)
                {
                    resultLogString += ($"{pair.Key} - {pair.Value:0.00000}") + Environment.NewLine;
                }

                resultLogString += Environment.NewLine;
                resultLogString += "drive Id - Min Archive UTC Time" + Environment.NewLine;

                // SortedDictionary keeps keys ordered, so each section lists drives in Guid order.
                foreach (var pair in _driveToMinArchiveTime)
                {
                    resultLogString += ($"{pair.Key} - {pair.Value}") + Environment.NewLine;
                }

                resultLogString += Environment.NewLine;

                ArchiveLogger.WorkLog.LogInfo(resultLogString);

                _driveToTimesInLowPriority.Clear();
                _driveToWritedGb.Clear();
                _driveToMinArchiveTime.Clear();
            }
        }
    }
}
