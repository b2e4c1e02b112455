/*
 * Pairs a chunk with the chunks it depends on. Dependencies starts as an empty array, not null.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    public class MediaChunkWithDependenciesBase<T> where T : class
    {
        public T Chunk;

        public T[] Dependencies = new T[0];
    }

    public class MediaChunkWithDependencies : MediaChunkWithDependenciesBase<MediaReadChunk>
    {
    }
}
