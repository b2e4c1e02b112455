/*
 * Defines a start and stop timing interface, and an implementation that times with a Stopwatch.
 * When logging is enabled, it logs the start message and the elapsed seconds through the given
 * logger.
 */
using System;
using System.Diagnostics;
using LongTermArchiveService.Archive;

namespace LongTermArchiveService.Domain.Logging
{
    public interface IPerfLog
    {
        void Start(string message);
        void Stop(string message);
    }


    internal class PerfLog : IPerfLog
    {
        private readonly bool _needLog;
        private readonly IMcLogger _logger;
        private readonly Stopwatch _stopWatch = new Stopwatch();

        public PerfLog(IMcLogger logger, bool needLog)
        {
            _needLog = needLog;
            _logger = logger;
        }

        public void Start(string message)
        {
           // The stopwatch is reset on each Start, so every Start and Stop pair measures only its own time.
           _stopWatch.Restart();
            Log(message);
        }

        /// <summary>
        /// The elapsed time comes from whole milliseconds, so 1234 ms is logged as 1.2340 seconds.
        /// </summary>
        public void Stop(string message)
        {
            _stopWatch.Stop();

            LogTicks(message);
        }

        private void Log(string message)
        {
            if (_needLog)
            {
                LogMessage(message);
            }
        }

        private void LogMessage(string message)
        {
            if (_needLog)
            {
                _logger.LogInfo(message);
            }
        }

        /// <summary>
        /// Formatting errors go to the archive error log instead of escaping Stop; the logging in
        /// Start has no such guard.
        /// </summary>
        private void LogTicks(string message)
        {
            if (!_needLog) return;
            try
            {
                var elapsedSec = _stopWatch.ElapsedMilliseconds / 1000.0;
                LogMessage($"{message} execution time =. {elapsedSec:0.0000} seconds.");
            }
            catch (Exception e)
            {
                ArchiveLogger.ErrorLog.LogInfoException(e, "Error in forming a string in a log.");
            }
        }
    }
}
