/*
 * Creates file readers by time and search type, for a given file, or for the file after or before
 * it.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IFileReaderCreator
  {
    IFileReader TryCreateReader(DateTime dateTime, SearchTypes searchType);

    IFileReader TryCreateReader(FileWithPtr file);
    IFileReader TryCreateNextReader(FileWithPtr file);
    IFileReader TryCreatePrevReader(FileWithPtr file);
    
  }
}
