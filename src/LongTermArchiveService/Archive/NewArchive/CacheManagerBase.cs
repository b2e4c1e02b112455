/*
 * Base class for caches of file links. AddFile holds one lock while it checks whether the file's
 * links can be admitted. If they cannot, it evicts old entries and checks again. A file is then
 * either added or has its links removed through the files keeper. Subclasses supply the admission
 * test, the eviction and the add bookkeeping.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    abstract class CacheManagerBase : ICacheManager
    {
        protected readonly IFilesKeeper FilesKeeper;
        protected readonly object ObjLocker = new object();

        protected CacheManagerBase(IFilesKeeper filesKeeper)
        {
            FilesKeeper = filesKeeper;
        }

        public void AddFile(FileWithPtr fileWithPtr, FileLinks cachedFileLinks)
        {
            lock (ObjLocker)
            {
                // Eviction runs at most once per call, so if it frees too little room the file is
                // rejected rather than triggering more eviction.
                if (!CanCached(fileWithPtr, cachedFileLinks))
                    DeleteOldCachedFiles();

                if (CanCached(fileWithPtr, cachedFileLinks))
                    Add(fileWithPtr, cachedFileLinks);
                else
                    ZeroFileLinks(fileWithPtr.IntPtr);
            }
        }

        protected abstract bool CanCached(FileWithPtr fileWithPtr, FileLinks cachedFileLinks);

        protected abstract void DeleteOldCachedFiles();

        protected abstract void Add(FileWithPtr fileWithPtr, FileLinks cachedFileLinks);

        protected void ZeroFileLinks(System.IntPtr filePtr)
        {
            FilesKeeper.RemoveFileLinks(filePtr);
        }
    }
}
