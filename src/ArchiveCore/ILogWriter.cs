using System;

namespace ArchiveCore
{
  /// <summary>
  /// Logger interface
  /// </summary>
  public interface ILogWriter
  {
    /// <summary>
    /// Writes to the log
    /// </summary>
    /// <param name="message">Log entry</param>
    void Trace(string message);
    /// <summary>
    /// Writes to the log
    /// </summary>
    /// <param name="message">Log entry</param>
    void Debug(string message);
    /// <summary>
    /// Logs a warning
    /// </summary>
    void Warn(Exception exc, string message);
    /// <summary>
    /// Writes an information entry to the log
    /// </summary>
    /// <param name="message">Log entry</param>
    void Info(string message);
    /// <summary>
    /// Log error
    /// </summary>
    void Error(Exception exc, string message);
  }
}
