/*
 * Derives the archive write-buffer limits from configuration, a queue length in frames and a size
 * in megabytes. Both values are logged and then wrapped in ArchivePendingWriteCounters.
 */
using System;
using System.Linq;

using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.Archiving
{
  class LocalArchiveHelper
  {

    /// <summary>
    /// Returns limitations of the architue recording buffer depending on the server&#39;s capacity
    /// </summary>
    /// <param name="archiveConfig">Configuration file.</param>
    /// <returns>Bufer limitation.</returns>
    public static IArchivePendingWriteCounters DetermineMaxArchivePendingWriteCounters(ArchiveConfig archiveConfig)
    {
      var maxArchiveQueueSize = DetermineMaxArchiveQueueSize(archiveConfig);
      var archiveQueueSizeInMb = DetermineMaxArchiveQueueSizeInMb(archiveConfig);

      ArchiveLogger.InfoLog.LogInfo($"Installed archival queue size in MB for archive operation: {archiveQueueSizeInMb}");
      ArchiveLogger.InfoLog.LogInfo($"Installed archive queue size for archive operation: {maxArchiveQueueSize}");

      return new ArchivePendingWriteCounters(maxArchiveQueueSize, archiveQueueSizeInMb);
    }

    private static int DetermineMaxArchiveQueueSizeInMb(ArchiveConfig archiveConfig)
    {
      // Math.Min(0, 10240) is 0 and Math.Max(0, 300) is 300, so this always yields 300 MB; the
      // configured value is only logged.
      var deprecatedValue = Math.Max(Math.Min(0, 10240), 300);
      ArchiveLogger.InfoLog.LogInfo($"The size of the archive queue in the MB specified in the configuration file: {archiveConfig.ArchiveQueueSizeInMb}");
      return deprecatedValue;
    }

    private static int DetermineMaxArchiveQueueSize(ArchiveConfig archiveConfig)
    {
      var deprecatedValue = 3000;
      ArchiveLogger.InfoLog.LogInfo($"The archive queue size specified in the configuration file: {archiveConfig.ArchiveQueueSize}");

      // Zero keeps 3000; any other value is raised to at least 3000, so 1000 or -5 gives 3000
      // while 5000 stays 5000.
      if (archiveConfig.ArchiveQueueSize == 0)
      {
        deprecatedValue = 3000;
      }
      else
      {
        deprecatedValue = Math.Max(3000, archiveConfig.ArchiveQueueSize);
      }

      return deprecatedValue;
    }
  }
}
