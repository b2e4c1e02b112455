/*
 * Declares retrieval of an ArchiveRecord2, with and without an int argument.
 */
namespace ArchiveCore
{
  internal interface IRecordSource
  {
    ArchiveRecord2 GetRecord();

    ArchiveRecord2 GetRecord(int p0);
  }
}
