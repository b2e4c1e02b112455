
/*
 * Produces the FileLinks for one archive file given as a FileWithPtr.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface ILinksLoader
    {
        FileLinks LoadFileLinks(FileWithPtr file);
    }
}
