/*
 * Mutable pair produced on creation: the writer and its file.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
   internal class FileCreateResult
    {
        public IFileWriter Writer;
        public FileWithPtr FileWithPtr;
    }
}
