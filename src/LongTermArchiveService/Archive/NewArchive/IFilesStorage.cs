/*
 * Holds FileWithPtr values in time order. It exposes the first and last file, forward and reversed
 * iteration, the neighbours of a given file, membership and count, and a total size in bytes that
 * ChangeFileSize adjusts by changedBytes. It also reports the earliest time on a drive.
 */
using System;
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IFilesStorage
    {
        void Add(FileWithPtr file);
        void Remove(FileWithPtr file);
        FileWithPtr FirstFile { get; }
        FileWithPtr LastFile { get; }
        int Count { get; }
        IEnumerable<FileWithPtr> FilesSortedByTime { get; }
        IEnumerable<FileWithPtr> FilesReversed { get; }
        long TotalFilesSizeInBytes { get; }
        FileWithPtr TryGetNextFile(FileWithPtr file);
        FileWithPtr TryGetPrevFile(FileWithPtr file);
        bool Contains(FileWithPtr file);
        void ChangeFileSize(FileWithPtr file, long changedBytes);
        bool TryGetMinTimeOnDrive(Guid driveId, out DateTime result);
    }
}
