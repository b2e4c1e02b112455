/*
 * Attaches FileLinks to a file's IntPtr handle and lets them be set, looked up and removed by that
 * same handle.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IFilesKeeper
    {
        void SetFileLinks(IntPtr filePtr, FileLinks fileLinks);
        FileLinks TryGetFileLinks(IntPtr filePtr);
        void RemoveFileLinks(IntPtr filePtr);
    }
}
