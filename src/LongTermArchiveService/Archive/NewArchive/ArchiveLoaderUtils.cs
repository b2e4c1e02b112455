/*
 * Reorders a list of file pointers in place by each file's first-saved UTC time, oldest first.
 */
using System.Collections.Generic;
using System.Linq;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal static class ArchiveLoaderUtils
    {
        public static void SortFilesByTime(List<System.IntPtr> files)
        {
            // Each pointer is paired with its resolved file so the sort can compare header times
            // and then write back only the pointers.
            List<FileWithPtr> filesWithPointers = files.Select(
                intPtr => new FileWithPtr((IFile)File.GetFile(intPtr), intPtr)).ToList();
            filesWithPointers.Sort(SortFilesWithPtrByTimeComparison);
            // The caller's list is refilled rather than replaced, so anyone holding it sees the
            // new order; files with equal times may come out in any order because List.Sort is not
            // stable.
            files.Clear();
            files.AddRange(filesWithPointers.Select(sortedFile => sortedFile.IntPtr));
        }

        private static int SortFilesWithPtrByTimeComparison(FileWithPtr first, FileWithPtr second)
        {
            return first.File.FileHeader.FirstSaved.TimeUtc.CompareTo(second.File.FileHeader.FirstSaved.TimeUtc);
        }
    }
}
