/*
 * Holds the results of one archive loading pass in mutable lists: loaded file pointers, loaded
 * indexes, files that have no index, indexes that have no files, and a map from file initializers
 * to index lists.
 */
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
    class ArchiveLoaderResult
    {
        public readonly FileInitializerDictionary<ArchiveIndexesList> FileOnIndexesMap =
            new FileInitializerDictionary<ArchiveIndexesList>();

        public readonly List<System.IntPtr> LoadedFiles = new List<System.IntPtr>();

        public readonly List<IFileInitializer> LoadedFileInitializersWithoutIndexes =
            new List<IFileInitializer>();

        public readonly List<ArchiveIndex> IndexesWithoutFiles = new List<ArchiveIndex>();

        public readonly List<ArchiveIndex> LoadedIndexes = new List<ArchiveIndex>();
    }
}
