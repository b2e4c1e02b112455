/*
 * Adds a file together with its cached links to the cache.
 */
using LongTermArchiveService.Archive.NewArchive;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface ICacheManager
  {
    void AddFile(FileWithPtr file, FileLinks cachedFileLinks);
  }
}
