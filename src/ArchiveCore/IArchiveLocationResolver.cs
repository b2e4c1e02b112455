/*
 * Declares one operation that maps an ArchiveDescription to an ArchiveLocation2.
 */
namespace ArchiveCore
{
  internal interface IArchiveLocationResolver
  {
    ArchiveLocation2 Resolve(ArchiveDescription description);
  }
}
