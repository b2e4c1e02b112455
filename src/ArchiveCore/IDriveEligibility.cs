/*
 * Declares two checks that decide whether a descriptor may be archived or restored.
 */
namespace ArchiveCore
{
  internal interface IDriveEligibility
  {
    bool CanArchive(ArchiveDescriptor p0);

    bool CanRestore(ArchiveDescriptor p0);
  }
}
