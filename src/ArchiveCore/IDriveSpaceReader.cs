/*
 * Declares a single query that returns a drive's occupied space in bytes.
 */
namespace ArchiveCore
{
  internal interface IDriveSpaceReader
  {
    long GetDriveOccupiedBytes();
  }
}
