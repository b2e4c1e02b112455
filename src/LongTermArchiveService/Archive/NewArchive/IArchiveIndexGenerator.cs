/*
 * Builds and saves archive indexes over archive files and accepts asynchronous file additions and
 * deletions. It raises FileWasIndexed with a file and its links and yields index initializers for
 * files. It can start index merging, and TerminateAndWait stops it within a millisecond limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using LongTermArchiveService.Archive.Archiving.Helpers;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IArchiveIndexGenerator
  {
    event Action<FileWithPtr, FileLinks> FileWasIndexed;

    void AddFileAsync(FileWithPtr file);

    void DeleteFileAsync(FileWithPtr file);

    bool TerminateAndWait(int waitMs);

    bool TrySaveArchiveIndex(ArchiveIndex index, FileLinks[] fileLinkses);

    bool TryGetIndexInitializer(IFileInitializer fileInitializer, out IndexInitializer result);

    void StartMergeIndex();

    void AfterSuccessSavedIndex(List<ValueWithTime<FileWithPtr>> filesWithTime, List<FileLinks> fileLinkses, ArchiveIndex index);
  }
}
