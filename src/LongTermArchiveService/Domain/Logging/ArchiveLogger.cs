/*
 * Holds five static loggers, fetched once from the log manager under fixed names, for error,
 * debug, info, work and repair messages. The fields are public and not readonly, so any code can
 * replace them.
 */
using LongTermArchiveService.Archive;

namespace LongTermArchiveService.Domain.Logging
{
    internal static class ArchiveLogger
    {
        private const string ErrorLoggerName = "ErrorArchive";
        private const string DebugLoggerName = "DebugArchive";
        private const string InfoLoggerName = "ArchiveInfo";
        private const string WorkLoggerName = "ArchiveWork";
        private const string RepairingLoggerName = "ArchiveRepair";
        
        public static IMcLogger ErrorLog = CynobexLogMgr.GetLogger(ErrorLoggerName);
        public static IMcLogger DebugLog = CynobexLogMgr.GetLogger(DebugLoggerName);
        public static IMcLogger InfoLog = CynobexLogMgr.GetLogger(InfoLoggerName);
        public static IMcLogger WorkLog = CynobexLogMgr.GetLogger(WorkLoggerName);
        public static IMcLogger RepairLog = CynobexLogMgr.GetLogger(RepairingLoggerName);
    }
}
