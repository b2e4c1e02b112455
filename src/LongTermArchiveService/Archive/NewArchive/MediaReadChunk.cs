/*
 * Pairs a deserialized media chunk with the header that holds its file position.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    public class MediaReadChunk
    {
        public MediaChunk MediaChunk;


        public MediaChunkHeader ChunkHeader;
    }
}
