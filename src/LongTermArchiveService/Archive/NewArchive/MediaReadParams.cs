/*
 * Read options. The defaults read forward, return only independent chunks, read one chunk and skip
 * no time.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    public class MediaReadParams
    {
        public int SkipTimeBetweenIndependentMs = 0;

        public bool ReadForward = true;

        public bool OnlyIndependent = true;

        public int ReadCount = 1;
    }
}
