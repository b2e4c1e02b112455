/*
 * Loads indexes and files into a cache manager, returning an index generator, the loaded file
 * pointers and an index repairer.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IArchiveLoader
  {
    IArchiveIndexGenerator LoadIndexesAndFiles(ICacheManager cacheManager, out System.Collections.Generic.List<nint> loadedFiles, out ArchiveIndexesRepairer archiveIndexesRepairer);
  }
}
