/*
 * Declares lookups over archive files held as FileWithPtr values. It can find the last file or a
 * time-matched file for an internal media description, step to neighbouring files, and pick files
 * to delete by a byte portion across drives, by max deepness or by source. AddFile, DeleteFile,
 * ZeroAllLastSavedFiles and ChangeFileSize are the mutating members. The rest are queries
 * returning files, fragments, intervals, sources or minimum times.
 */
using System;
using System.Collections.Generic;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// предназначен для быстрого доступа к нужному файлу
    /// </summary>
    internal interface IFilesCache
    {
        FileWithPtr TryGetLastFile(MediaDescriptionInternal mediaDescription);
        /// <summary>
        /// deletePortionInBytes is the amount of file data wanted for deletion, picked from the
        /// drives passed in storageDrives.
        /// </summary>
        List<FileWithPtr> GetFilesForDelete(long deletePortionInBytes, List<IStorageDrive> storageDrives);
        void DeleteFile(FileWithPtr fileWithPtr);
        void AddFile(FileWithPtr fileWithPtr);
        void ChangeFileSize(FileWithPtr fileWithPtr, long changedBytes);
        FileWithPtr TryFindFile(MediaDescriptionInternal mediaDescription, DateTime searchTimeUtc, SearchTypes searchType);
        FileWithPtr TryNextFile(FileWithPtr fileWithPtr);
        FileWithPtr TryPrevFile(FileWithPtr fileWithPtr);
        IEnumerable<ArchiveDescriptionInfo> GetArchiveDescriptionInfos();
        List<FileWithPtr> GetFilesForDeleteByMaxDeepness();
        List<FileWithPtr> GetFilesBySources(IEnumerable<Guid> sourcesIds);
        List<RecordFragment> FindFragmentsRude(MediaDescriptionInternal mediaDescription, DateTime queryTimeUtc);
        List<ArchiveDateTimeInterval> FindArchiveDateTimeIntervals(MediaDescriptionInternal mediaDescription, DateTime fromTimeUtc, DateTime toTimeUtc);
        IEnumerable<Guid> GetAllSources();
        void ZeroAllLastSavedFiles();
        bool TryGetMinTimeOnDrive(Guid driveId, out DateTime result);
        bool TryGetMinArchiveTime(MediaDescriptionInternal mediaDescriptionInternal, out DateTime minArchiveTime);
    }
}
