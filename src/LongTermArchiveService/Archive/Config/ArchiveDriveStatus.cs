using System;

namespace LongTermArchiveService.Archive.Config
{
  /// <summary>
  /// Archive drive statuses.
  /// </summary>
  [Serializable]
  public enum ArchiveDriveStatus
  {
    /// <summary>
    /// OK.
    /// </summary>
    Ok = 0,

    /// <summary>
    /// Status Invalid drive service files. Service files do not match or do not exist corrupted.
    /// </summary>
    DriveConfFilesNotMatch = 1,

    /// <summary>
    /// Two disks and same name.
    /// </summary>
    DublicateDriveName = 2,

    /// <summary>
    /// Two disks have the same Id.
    /// </summary>
    DublicateDriveId = 4,

    /// <summary>
    /// Disk is not available.
    /// </summary>
    DriveNotExists = 8,

    /// <summary>
    /// No service files.
    /// </summary>
    DriveConfFilesNotExists = 16,

    /// <summary>
    /// <para> Drive you are connected but service files are not available or damaged (insufficient access rights, disk entails) </para>
    /// </summary>
    DriveConfFilesBlockedOrCorrupted = 32

  }
}
