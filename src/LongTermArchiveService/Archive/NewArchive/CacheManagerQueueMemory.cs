/*
 * Bounds the queue cache by total bytes: the running count grows on each add and shrinks on each
 * eviction, and a file fits only while the total stays within the limit.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    class CacheManagerQueueMemory : CacheManagerQueue
    {
        private long _bytesCached;
        private readonly long _maxBytesCached;

        public CacheManagerQueueMemory(IFilesKeeper filesKeeper, long maxBytesCached) : base(filesKeeper)
        {
            _maxBytesCached = maxBytesCached;
        }

        protected override bool CanCached(FileWithPtr file, FileLinks cachedFileLinks)
        {
            // Example: with a limit of 100 and 90 bytes cached, links of 10 bytes fit but links of
            // 11 do not.
            return _bytesCached + cachedFileLinks.ToBytesLength <= _maxBytesCached;
        }

        protected override void UpdateState(int fileLinksLength, bool isAdd)
        {
            if (isAdd)
            {
                _bytesCached += fileLinksLength;
            }
            else
            {
                _bytesCached -= fileLinksLength;
            }
        }
    }
}
