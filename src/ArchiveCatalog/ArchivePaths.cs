using System;
using System.Globalization;
using System.IO;

namespace ArchiveCatalog
{
    /// <summary>
    /// Converts a storage drive media to a folder path.
    /// </summary>
    internal static class ArchivePaths
    {
        /// <summary>
        /// Gets the full path to an index file
        /// </summary>
        public static string BuildIndexPath(IndexRequest indexFile, string rootFolderPath)
        {
            // An empty sub-id collapses that segment, because Path.Combine keeps an empty string
            // as no segment, putting the file straight under the fixed folder.
            return Path.Combine(
                rootFolderPath,
                "22228fe590fd4280850d55e218b34ebf",
                (indexFile.FolderId == Guid.Empty) ? String.Empty : indexFile.FolderId.ToString("N"),
                indexFile.IndexId.ToString("N") + ".idx");
        }

        /// <summary>
        /// Gets the full path to a file, given its description
        /// </summary>
        public static string BuildFilePath(FileRecord file, string rootFolderPath)
        {
            // The layout is root, archive id, archive type number, media folder, folder id, file
            // id; BuildFolderPath must keep the same first segments.
            return Path.Combine(
                   rootFolderPath,
                   file.Description.Partition.Id.ToString("N"),
                   ((int)file.Description.Partition.ArchiveType).ToString(System.Globalization.CultureInfo.InvariantCulture),
                   new MediaTypeFolder(file.Description.Partition.MediaType, file.Description.Revision).DirectoryName(),
                   file.FolderId.ToString("N"),
                   file.FileId.ToString("N"));
        }

        /// <summary>
        /// Gets the full path to a chunk index file for the given index from the given root folder path.
        /// </summary>
        public static string BuildChunkPath(ChunkLocator chunk, string rootFolderPath)
        {
            return Path.Combine(
                   rootFolderPath,
                   chunk.Description.Partition.Id.ToString("N"),
                   ((int)chunk.Description.Partition.ArchiveType).ToString(System.Globalization.CultureInfo.InvariantCulture),
                   new MediaTypeFolder(chunk.Description.Partition.MediaType, chunk.Description.Revision).DirectoryName(),
                   chunk.FolderId.ToString("N") + ".fidx");
        }

        /// <summary>
        /// Converts a string to a FolderId.
        /// </summary>
        public static bool TryParseFileId(string path, out Guid folderId)
        {
            try
            {
                // Only the file name without extension is parsed, so folders and files share this
                // id check.
                return Guid.TryParse(System.IO.Path.GetFileNameWithoutExtension(path), out folderId);
            }
            catch (Exception exception)
            {
                ErrorLogger.ErrorLog.LogInfoException(exception, "Error calling the Path.GetFileNameWithTextExtension function.");
                // On an exception the out value is set to the default explicitly before returning
                // false.
                folderId = default;
                return false;
            }
        }

        /// <summary>
        /// Converts a string to an archive medium
        /// </summary>
        public static bool TryParseIndex(string path, out int archiveMedium)
        {
            try
            {
                return int.TryParse(System.IO.Path.GetFileNameWithoutExtension(path), out archiveMedium);
            }
            catch (Exception exception)
            {
                ErrorLogger.ErrorLog.LogInfoException(exception, "Error calling the Path.GetFileNameWithTextExtension function.");
                archiveMedium = 0;
                return false;
            }
        }

        /// <summary>
        /// Gets a folder path for the given folder id for the given index from the given root folder path.
        /// </summary>
        public static string BuildFolderPath(ArchiveKey indexDescription, System.Guid folderId, string rootFolderPath)
        {
            return System.IO.Path.Combine(
                rootFolderPath,
                 indexDescription.Partition.Id.ToString("N"),
                ((int)indexDescription.Partition.ArchiveType).ToString(System.Globalization.CultureInfo.InvariantCulture),
                new MediaTypeFolder(indexDescription.Partition.MediaType, indexDescription.Revision).DirectoryName(),
                folderId.ToString("N"));
        }
    }
}
