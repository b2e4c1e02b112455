/*
 * Cache of archive files for one media description, in time order and reverse order, with first,
 * last and neighbouring files. It tracks the file count, the total size in bytes and the last
 * saved file. It also gives deepness in days and the earliest time on a drive.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LongTermArchiveService.Archive.NewArchive;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface ICacheForOneDescription
  {
    DeepnessInfo DeepnessInfo { get; }

    /// <summary>
    /// Description of corresponding channel for files in the cache.
    /// </summary>
    MediaDescriptionInternal Description { get; }

    /// <summary>
    /// Number of files in cache.
    /// </summary>
    int Count { get; }

    FileWithPtr LastSavedFile { get; }

    /// <summary>
    /// Lock object exposed so callers can guard several steps of access together.
    /// </summary>
    object ObjLocker { get; }

    IEnumerable<FileWithPtr> FilesSortedByTime { get; }
    
    IEnumerable<FileWithPtr> FilesReversed { get; }

    FileWithPtr First { get; }
    FileWithPtr Last { get; }

    FileWithPtr TryGetNextFile(FileWithPtr fileWithPtr);

    FileWithPtr TryGetPrevFile(FileWithPtr fileWithPtr);

    long TotalFilesSizeInBytes { get; }

    void AddFile(FileWithPtr fileWithPtr);

    void ZeroLastSavedFile();

    void Remove(FileWithPtr fileWithPtr);
    /// <summary>
    /// Deepness is measured against the UTC time passed in, not read from the clock.
    /// </summary>
    double GetSourceDeepnessInDays(DateTime utcNow);
    void ChangeFileSize(FileWithPtr fileWithPtr, long changedBytes);

    bool TryGetMinTimeOnDrive(Guid driveId, out DateTime result);
  }
}
