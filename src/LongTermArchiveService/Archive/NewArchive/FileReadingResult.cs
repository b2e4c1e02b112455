/*
 * Pairs the results of a media read with the status of that read.
 */
using LongTermArchiveService.Archive.Archiving;
namespace LongTermArchiveService.Archive.NewArchive
{
    class FileReadingResult
    {
        public FileMediaChunkWithDependencies[] Results;
        public FileReadingStatuses FileReadingStatus;
    }
}
