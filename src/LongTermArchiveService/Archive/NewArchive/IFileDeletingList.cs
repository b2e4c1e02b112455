/*
 * Deletes single files and picks the files to delete to free a byte amount across the given
 * drives.
 */
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IFileDeletingList
  {
    void DeleteFile(FileWithPtr deletingFile);

    List<FileWithPtr> GetFilesForDelete(long deletePortionInBytes, List<IStorageDrive> storageDrives);
  }
}
