/*
 * Holds one read chunk together with the chunks it depends on, and counts them. CountOfTotal
 * always counts the main slot, whether or not it is null. For example, with Chunk set and
 * dependencies [a, null, b], CountOfNotNull is 3 and CountOfTotal is 4.
 */
using System.Linq;
using LongTermArchiveService.Archive.NewArchive;

namespace LongTermArchiveService.Archive.Archiving
{
    internal class FileMediaChunkWithDependencies
    {
        public FileMediaReadChunk Chunk;
        public FileMediaReadChunk[] DependenciesOfChunk = new FileMediaReadChunk[0];

        public int CountOfNotNull => (Chunk != null ? 1 : 0) + DependenciesOfChunk.Count(NotNullPredicate);

        public int CountOfTotal => 1 + CountOfDependencies;
        
        public int CountOfDependencies => (DependenciesOfChunk.Length);
        
        static bool NotNullPredicate(FileMediaReadChunk fileMediaReadChunk) => fileMediaReadChunk != null;
    }
}
