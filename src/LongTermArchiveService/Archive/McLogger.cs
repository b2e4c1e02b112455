/*
 * Logger tied to one name, given at construction, that passes each call to the global Serilog
 * logger with that name as the first template property. Debug and info messages use their own
 * levels. Both exception methods and LogError write at Error level.
 */
using LongTermArchiveService.Archive;

namespace LongTermArchiveService.Archive;
public class McLogger: IMcLogger
{
    private readonly string _loggerName;
    public McLogger(string loggerName) { _loggerName = loggerName; }
    public void LogDebug(string message) { Serilog.Log.Debug("{_loggerName}: message: {message}", _loggerName, message); }
    public void LogError(string message) { Serilog.Log.Error("{_loggerName}: message: {message}", _loggerName, message); }
    public void LogException(Exception ex, string message) { Serilog.Log.Error(ex, "{_loggerName}: message: {message}", _loggerName, message); }
    public void LogInfo(string message) { Serilog.Log.Information("{_loggerName}: message: {message}", _loggerName, message); }
    public void LogInfoException(Exception ex, string message) { Serilog.Log.Error(ex, "{_loggerName}: message: {message}", _loggerName, message); }
}
