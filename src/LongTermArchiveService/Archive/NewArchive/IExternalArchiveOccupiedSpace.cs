/*
 * Returns the number of occupied bytes on the drive.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IExternalArchiveOccupiedSpace
  {
    long GetDriveOccupiedBytes();
  }
}
