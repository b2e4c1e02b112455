/*
 * Disposable reader for one file that starts continuous reading at a time and search type, and
 * returns the file's links.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IFileReader : IDisposable
  {
    FileWithPtr FileWithPtr { get; }

    IFileContiniusReader Initialize(DateTime dateTime, SearchTypes searchType, bool needDependencies);

    FileLinks GetFileLinks();
  }
}
