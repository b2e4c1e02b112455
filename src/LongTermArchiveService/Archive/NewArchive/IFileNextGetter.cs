/*
 * Finds the file after or before a given file.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IFileNextGetter
  {
    FileWithPtr TryFindNextFile(FileWithPtr file);

    FileWithPtr TryFindPrevFile(FileWithPtr file);
  }
}
