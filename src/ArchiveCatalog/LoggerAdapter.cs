/*
 * Implements ILog by sending each call to Serilog's static Log at the matching level, with the
 * logger name in front of the message.
 */
using Serilog;
namespace ArchiveCatalog
{
  public class LoggerAdapter : ILog
  {
    private readonly string _loggerName;

    public LoggerAdapter(string loggerName) {
      this._loggerName = loggerName;
    }

    public void LogDebug(string message) {
      // Serilog fills the named holes in argument order, so the logger name and the message also
      // become structured properties.
      Log.Debug("{_loggerName}: message: {message}" , this._loggerName , message);
    }

    public void LogError(string message) {
      Log.Error("{_loggerName}: message: {message}" , this._loggerName , message);
    }

    public void LogError(System.Exception exception , string message) {
      Log.Error(exception , "{_loggerName}: message: {message}" , this._loggerName , message);
    }

    public void LogInformation(string message) {
      Log.Information("{_loggerName}: message: {message}" , this._loggerName , message);
    }

    public void LogException(System.Exception exception , string message) {
      // Logs exactly as the exception overload of LogError does.
      Log.Error(exception , "{_loggerName}: message: {message}" , this._loggerName , message);
    }
  }
}
