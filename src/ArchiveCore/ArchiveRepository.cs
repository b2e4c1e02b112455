using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.Util;
using System;
using System.Collections.Generic;
using System.IO;

namespace ArchiveCore
{
  /// <summary>
  /// Provides functions for storage and operation of archive objects
  /// </summary>
  public class ArchiveFileManager
  {
    public readonly Guid ArchiveId;
    public volatile int RetentionDays = 3650;
    public volatile bool IsArchived;
    /// <summary>
    /// Path to the subdirectory where the database and auxiliary files should be written
    /// </summary>
    public static string FilesDirectoryName = "files";
    /// <summary>
    /// Path to the subdirectory where archive files should be written
    /// </summary>
    public static string MediaDirectoryName = "media";
    private int LastDbIdSyncState;
    private Dictionary<Guid, int> OrderedDbsByDrive = new Dictionary<Guid, int>();
    private ArchiveRepository Repository;
    public ArchiveEntry Archive;

    public ArchiveFileManager(Guid archiveId, ArchiveRepository repository)
    {
      ArchiveId = archiveId;
      Repository = repository;
    }

    /// <summary>
    /// The method adds to the table of active archives a new record about the location of the archive file for storing data from the media
    /// </summary>
    /// <param name="archName">Name of file</param>
    /// <param name="mediaGuid">Media ID</param>
    /// <param name="dbGuid">Database ID</param>
    /// <param name="isNewFile">Create a new archive file and write its header</param>
    /// <param name="useMediaSubdir">Use UseMediaSubdir subdirectory</param>
    /// <param name="externFileLengthInBytes">External file size</param>
    /// <param name="archiveFileHeader">Archive file header</param>
    /// <returns>Creation success / failure</returns>
    public bool TryArchive(string archName, Guid mediaGuid, Guid dbGuid, bool isNewFile, bool useMediaSubdir, long? externFileLengthInBytes, ArchiveFileHeader archiveFileHeader)
    {
      DriveArchive dbInfo = null;

      // Returns false before any file is touched when no drive archive is registered for dbGuid.
      if (!Repository.TryGetDriveArchive(dbGuid, out dbInfo))
      {
        return false;
      }

      var summary = true;

      if (summary)
      {
        // Starting length comes from the drive archive; for an existing file it is replaced below
        // by the file length or the caller's length.
        long initialDbLength = dbInfo.GetDbLength();

        if (!isNewFile)
        {
          // With no caller-supplied length, the length is read from the file under the base
          // directory's files subfolder; a missing or locked file makes the whole call fail.
          if (externFileLengthInBytes == null)
          {
            try
            {
              // FileShare.ReadWrite lets the length be read while another writer still holds the
              // file open.
              using (FileStream fs = new FileStream(Path.Combine(Path.Combine(dbInfo.ArchiveConfig.ArchiveBaseDirectory, FilesDirectoryName), archName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
              {
                initialDbLength = fs.Length;
              }
            }
            catch (Exception exc)
            {
              ArchiveLog.HandleException(exc, "");

              return false;
            }
          }
          else
          {
            initialDbLength = externFileLengthInBytes.Value;
          }
        }

        ArchiveFile archiveFileInfo = new ArchiveFile(mediaGuid, archName, Path.Combine(dbInfo.ArchiveConfig.ArchiveBaseDirectory, FilesDirectoryName), initialDbLength, useMediaSubdir);

        if (isNewFile)
        {
          ArchiveLog.Get("ArchiveActions").Info(string.Format("Trying to create a new archive file {0}", Path.Combine(archiveFileInfo.GetBaseDirectory(), archiveFileInfo.GetFileGuid().ToString("N"))));

          archiveFileInfo.ArchiveFileHeader = new ArchiveFileHeader(mediaGuid, dbInfo.ArchiveConfig.ArchiveLogicDriveId);
          // New files record a position of 1048576 bytes (1 MiB) in their header.
          archiveFileInfo.ArchiveFileHeader.FilePosition = 1048576L;
          archiveFileInfo.ArchiveFileHeader.DbId = dbInfo.ArchiveConfig.CurId;

          // The auxiliary file is written only if the prefix succeeded; either failure leaves the
          // file unregistered.
          if (!archiveFileInfo.WriteFilePrefix())
          {
            ArchiveLog.Get("ArchiveActions").Info(string.Format("Could not create a new archive file {0} - Error when writing the prefix.", Path.Combine(archiveFileInfo.GetBaseDirectory(), archiveFileInfo.GetFileGuid().ToString("N"))));
            summary = false;
          }
          else if (!archiveFileInfo.WriteAuxiliaryFile(true))
          {
            ArchiveLog.Get("ArchiveActions").Info(string.Format("Could not create a new archive file {0} - Error writing an auxiliary file.", Path.Combine(archiveFileInfo.GetBaseDirectory(), archiveFileInfo.GetFileGuid().ToString("N"))));
            summary = false;
          }

          if (summary)
          {
            ArchiveLog.Get("ArchiveActions").Info(string.Format("Successfully created a new archive file {0}", Path.Combine(archiveFileInfo.GetBaseDirectory(), archiveFileInfo.GetFileGuid().ToString("N"))));
          }
        }
        else
        {
          if (archiveFileHeader == null)
          {
            // The auxiliary file is rewritten only when the prefix reads but the suffix write
            // fails; the final update runs in every case.
            if (archiveFileInfo.ReadFilePrefix() && !archiveFileInfo.WriteFileSuffix())
            {
              if (!archiveFileInfo.WriteAuxiliaryFile(true))
                summary = false;
            }

            archiveFileInfo.FinalFileUpdateDone(true);
          }
          else
          {
            // A header supplied by the caller is taken as loaded, so the file is not read here.
            archiveFileInfo.ArchiveFileHeader = archiveFileHeader;
            archiveFileInfo.ArchiveFileHeaderLoaded = true;
          }
        }

        if (summary)
        {
          // Only files that passed every step are registered under this manager's ArchiveId.
          Repository.AddArchiveInfo(ArchiveId, archiveFileInfo);
        }
      }

      return summary;
    }

    /// <summary>
    /// The method deletes the archive file and database tables created on its basis
    /// </summary>
    /// <param name="fileGuid">Archive ID</param>
    /// <param name="mediaGuid">Media ID</param>
    /// <returns>True on success</returns>
    public bool TryDeleteArchive(Guid fileGuid, Guid mediaGuid)
    {
      // False if errors
      bool res = true;

      bool result = false;

      ArchiveEntry info = Repository.GetArchiveInfo(fileGuid);

      if (info == null)
      {
        result = false;
      }
      else
      {
        // The file is removed from the per-drive ordering before it is deleted.
        Repository.RemoveFromOrderedDbsByDrive(mediaGuid, fileGuid);
        info.DeleteFile();
        result = true;
      }

      // Both error entries are logged together, and only when no archive info was found for
      // fileGuid.
      if (!result)
      {
        ArchiveLog.HandleError("Failed to delete the archive file: " + fileGuid.ToString());
        res = false;
      }
      
      if (!result)
      {
        ArchiveLog.HandleError("Failed to delete tables associated with the database file: " + fileGuid.ToString());
        res = false;
      }

      return res;
    }
    
    /// <summary>
    /// The method recreates the directory contained in the configuration settings and creates a record containing archive parameters
    /// </summary>
    /// <param name="archiveConfig">Main archive settings</param>
    /// <param name="newDataId">ID of data located on the media</param>
    /// <param name="curId">The last record ID available</param>
    /// <param name="clearDataFolder">Clear the folder necessary for archive files to be located in</param>
    /// <param name="writeDirect">Write directly (bypassing caching)</param>
    /// <param name="isSystemDb">Use a system database for the archive</param>
    public bool TryPrepareDirectories(ArchiveLogicDriveConfig archiveConfig, long newDataId, long curId, bool clearDataFolder, bool writeDirect, bool isSystemDb)
    {
      try
      {
        // An empty base directory skips creation here and in the steps below, yet a drive archive
        // is still registered.
        if (!string.IsNullOrEmpty(archiveConfig.ArchiveBaseDirectory) && !Directory.Exists(archiveConfig.ArchiveBaseDirectory) && Directory.CreateDirectory(archiveConfig.ArchiveBaseDirectory) == null)
        {
          throw new Exception();
        }
      }
      catch (Exception exc)
      {
        ArchiveLog.HandleException(exc, "Error when creating a directory for storing archive files.");

        return false;
      }

      // Errors while clearing are logged but do not stop the method; the files folder is recreated
      // next.
      if (clearDataFolder)
      {
        try
        {
          if (!string.IsNullOrEmpty(archiveConfig.ArchiveBaseDirectory) && Directory.Exists(Path.Combine(archiveConfig.ArchiveBaseDirectory, FilesDirectoryName)))
          {
            DirectoryHelper.TryDeleteDirectoryWithFiles(Path.Combine(archiveConfig.ArchiveBaseDirectory, FilesDirectoryName));
          }
        }
        catch (Exception exc)
        {
          ArchiveLog.HandleException(exc, "Error deleting a directory for storing archive files (deletion before recording to this directory).");
        }
      }

      try
      {
        if (!string.IsNullOrEmpty(archiveConfig.ArchiveBaseDirectory) && !Directory.Exists(Path.Combine(archiveConfig.ArchiveBaseDirectory, FilesDirectoryName)) && Directory.CreateDirectory(Path.Combine(archiveConfig.ArchiveBaseDirectory, FilesDirectoryName)) == null)
        {
          throw new Exception();
        }
      }
      catch (Exception exc)
      {
        ArchiveLog.HandleException(exc, "Error when creating a directory for storing archive files.");

        return false;
      }

      // A system database gets the Block type; all others get Primary.
      DriveArchive newDbInfo = new DriveArchive(archiveConfig, newDataId, curId, writeDirect, isSystemDb ? ArchiveTypes.Block : ArchiveTypes.Primary);
      Repository.AddDbInfo(newDbInfo);
      return true;
    }
  }

  /// <summary>
  /// Sizes the archive queues from the configuration and clamps them to fixed limits.
  /// </summary>
  internal class ArchiveQueueFactory
  {
    /// <summary>
    /// Interpolation function for calculating the amount of archive data depending on the time for which the search is performed
    /// </summary>
    /// <param name="x1">The earliest date when the media may contain data</param>
    /// <param name="y1">The earliest (zero) value of the amount of data</param>
    /// <param name="x2">Last date when the carrier may contain data</param>
    /// <param name="y2">The last value of the amount of data</param>
    /// <param name="t">Date for which data has been searched</param>
    private static long Interpolator(long x1, long y1, long x2, long y2, long t)
    {
      long x = x2 - x1;
      long y = y2 - y1;
      long d = t - x1;
      return (long)(y1 + d * 1.0 * y / x);
    }

    /// <summary>
    /// Method that returns the size of the queue created in accordance with the configuration specified in the configuration file
    /// </summary>
    private static int GetArchiveQueueSizeForArchivation(ArchiveConfig configuration)
    {
      ArchiveServices.Logger.Info(string.Format("The size of the archive queue in the MB specified in the configuration file: {0}", configuration.ArchiveQueueSizeInMb));

      // A value of 0 in the configuration falls back to the 300 MB minimum.
      int size = 0;

      if (configuration.ArchiveQueueSizeInMb != 0)
        size = configuration.ArchiveQueueSizeInMb;

      // Not exceeding 10 GB
      size = Math.Min(size, 10 * 1024);
      // At least 300 MB
      size = Math.Max(size, 300);

      return size;
    }

    /// <summary>
    /// Method that returns the size of the archive queue created based on the configuration set in the configuration file.
    /// </summary>
    private static int GetArchiveQueueSize(ArchiveConfig configuration)
    {
      int recordLength = 3000;

      ArchiveServices.Logger.Info(string.Format("The archive queue size specified in the configuration file: {0}", configuration.ArchiveQueueSize));

      // A value of 0 keeps the 3000 default on every OS; any other value is raised to at least
      // 3000.
      if (configuration.ArchiveQueueSize == 0)
      {
        // On 32-bit OS, we leave queue at minimum,
        // because otherwise there is a risk of the out of memory error
        if (!Environment.Is64BitOperatingSystem)
          recordLength = 3000;

      }
      else
      {
        recordLength = Math.Max(3000, configuration.ArchiveQueueSize);
      }

      return recordLength;
    }

    /// <summary>
    /// Method that creates a default archive queue, which is created based on the configuration set in the configuration file.
    /// </summary>
    /// <param name="configuration">Configuration set in the configuration file</param>
    /// <returns>A queue created based on the configuration set in the configuration file</returns>
    public static ArchiveQueues CreateArchiveQueues(ArchiveConfig configuration)
    {
      int queueSize = GetArchiveQueueSize(configuration);
      int queueSizeForArchivation = GetArchiveQueueSizeForArchivation(configuration);

      ArchiveServices.Logger.Info(string.Format("Installed archival queue size in MB for archive operation: {0}", queueSizeForArchivation));
      ArchiveServices.Logger.Info(string.Format("Installed archive queue size for archive operation: {0}", queueSize));

      return new ArchiveQueueOptions(queueSize, queueSizeForArchivation);
    }
  }
}
