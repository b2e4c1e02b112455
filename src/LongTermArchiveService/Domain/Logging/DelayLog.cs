/*
 * Times a span with Environment.TickCount and writes a debug message only when the span exceeds a
 * threshold.
 */
using System;
using LongTermArchiveService.Archive;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Domain.Logging
{
    internal class DelayLog : IPerfLog
    {
        public static int SettingsTimeout;
        private const int DefaultTimeout = 1500;
        private int _lastTicks;
        private readonly int _thresholdMs;

        /// <summary>
        /// SettingsTimeout is read only here. When it is nonzero, it replaces a threshold equal to
        /// the 1500 default, even one passed explicitly. With SettingsTimeout 3000, DelayLog() and
        /// DelayLog(1500) both use 3000, while DelayLog(500) keeps 500.
        /// </summary>
        public DelayLog(int thresholdMs = DefaultTimeout)
        {
            if (SettingsTimeout == 0)
            {
                _thresholdMs = thresholdMs;
            }
            else
            {
                _thresholdMs = thresholdMs == DefaultTimeout ? SettingsTimeout : thresholdMs;
            }
        }

        public void Start(string message = "")
        {
            _lastTicks = Environment.TickCount;
        }

        public void Stop(string message)
        {
            // Integer subtraction stays correct across TickCount wrap-around. A span exactly equal
            // to the threshold is not logged.
            var spendedMs = Environment.TickCount - _lastTicks;
            if (spendedMs > _thresholdMs)
            {
                var logger = CynobexLogMgr.GetLogger("DelayArchive");
                logger.LogDebug($"{message} {spendedMs} ms.");
            }
        }
    }
}
