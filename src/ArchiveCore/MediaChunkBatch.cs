/*
 * Holds a read batch of chunk descriptors and the reading status it ended with.
 */
using LongTermArchiveService.Archive.NewArchive;
namespace ArchiveCore
{
    internal class MediaChunkBatch
    {
        public ChunkDescriptor[] chunks;
        public FileReadingStatuses readingStatus;
    }
}
