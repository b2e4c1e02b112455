/*
 * Closes files held by a synchronizer holder and raises ClosingFile with a synchronizer.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IFileCloser
  {
    event Action<StorageWriteSynchronizer> ClosingFile;

    void CloseFiles(StorageWriteSynchronizerHolder synchHolder);
  }
}
