/*
 * Saves or deletes the folder index described by a FolderIndexInitializer and reports success as a
 * bool.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IFolderIndexGenerator
    {
        bool TrySaveFolderIndex(FolderIndexInitializer folderIndexInitializer);
        bool TryDeleteFolderIndex(FolderIndexInitializer folderIndexInitializer);
    }
}
