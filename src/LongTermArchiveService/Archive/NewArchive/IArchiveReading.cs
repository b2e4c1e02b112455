/*
 * Read side of the archive: creates a media reader per description, reports archive size per drive
 * in bytes, and gives the overall archive state.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
  public interface IArchiveReading
  {
    IMediaReader<MediaDescription> TryCreateMediaReader(MediaDescription mediaDescription, bool needDeepLogging);

    long TryGetArchiveSizeOnDriveInBytes(Guid driveId);

    ArchiveStateInfo GetArchiveInfo();
  }
}
