/*
 * Pairs a FileCreateInfo with the byte size chosen for the new file, which FileCompiler writes
 * into the header.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
   internal class FileCreateInfoWithSize
    {
        public FileCreateInfo FileCreateInfo { get;private set;}

        public long FileSize { get;private set;}

        public FileCreateInfoWithSize(FileCreateInfo fileCreateInfo, long fileSize)
        {
            FileCreateInfo = fileCreateInfo;
            FileSize = fileSize;
        }
    }
}
