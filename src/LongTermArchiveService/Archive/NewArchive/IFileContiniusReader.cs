/*
 * Disposable continuous reader for a file. ReadNext takes read parameters, then Results holds
 * chunks with their dependencies and FileReadingStatus holds the outcome.
 */
using System;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IFileContiniusReader : IDisposable
  {
    FileReadingStatuses FileReadingStatus { get; }

    FileMediaChunkWithDependencies[] Results { get; }

    void ReadNext(MediaReadParams readingContinueParams);
  }
}
