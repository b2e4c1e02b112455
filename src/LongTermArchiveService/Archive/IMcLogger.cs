/*
 * Logging abstraction with debug, info and error messages, plus exception logging at error and
 * info levels.
 */
using System;

namespace LongTermArchiveService.Archive
{
  public interface IMcLogger
  {
    void LogDebug(string message);
    void LogInfo(string message);
    
    void LogException(Exception ex, string message);
    void LogInfoException(Exception ex, string message);
    void LogError(string message);
  }
}
