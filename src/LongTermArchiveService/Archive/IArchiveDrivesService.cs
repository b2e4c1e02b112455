using System.Collections.Generic;
using System.IO;

namespace LongTermArchiveService.Archive
{
  /// <summary>
  /// Exposes method to work with storage drives.
  /// </summary>
  public interface IArchiveDrivesService
  {
    /// <summary>
    /// Returns drive info by any path.
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    DriveInfo GetDriveInfoFromPath(string path);

    /// <summary>
    /// Returns default archive drive.
    /// </summary>
    /// <returns></returns>
    DriveInfo GetDefaultArchiveDrive();
    /// <summary>
    /// Returns all drives currently available to the application.
    /// </summary>
    /// <returns></returns>
    IEnumerable<DriveInfo> GetAvailableDrives();
  }
}
