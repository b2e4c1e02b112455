/*
 * Static logging helpers that write through the global Serilog logger and put the fixed name in
 * _loggerName in front of each message. GetLogger instead returns an McLogger tied to a name the
 * caller supplies.
 */
namespace LongTermArchiveService.Archive;

public class CynobexLogMgr
{
    private static readonly string _loggerName = "CynobexLogMgr";

    public static IMcLogger GetLogger(string loggerName) { return new McLogger(loggerName); }
    public static void LogException(Exception ex, string message) { Serilog.Log.Error(ex, "{_loggerName}: message: {message}", _loggerName, message); }
    public static void LogDebug(string message) { Serilog.Log.Debug("{_loggerName}: message: {message}", _loggerName, message); }
    public static void LogError(string message) { Serilog.Log.Error("{_loggerName}: message: {message}", _loggerName, message); }
    internal static void LogDebugException(Exception ex, string message            ) { Serilog.Log.Error(ex, "{_loggerName}: message: {message}", _loggerName, message); }
}
