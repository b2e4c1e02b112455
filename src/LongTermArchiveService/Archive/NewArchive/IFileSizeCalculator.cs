/*
 * Computes the byte size of a new file from its creation info and target drive.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IFileSizeCalculator
  {
    long CalculateFileSizeInBytes(FileCreateInfo fileCreateInfo, IStorageDrive storageDrive);
  }
}
