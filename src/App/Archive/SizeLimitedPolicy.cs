/*
 * Admits a file only while the tracked byte total plus the new link's size stays within maxSize.
 * For example, with maxSize 100 and 90 in use, a 10-byte link fits and an 11-byte one does not.
 * UpdateSize adds or subtracts the size it is given.
 */
namespace App.Archive
{
    class SizeLimitedPolicy : CacheManagerQueue
    {
        private long currentSize;

        private readonly long maxSize;

        public SizeLimitedPolicy(IFilesKeeper filesKeeper, long maxSize)
            : base(filesKeeper)
        {
            this.maxSize = maxSize;
        }

        protected override bool CanAdd(ArchiveFile file, FileLinks link)
        {
            return currentSize + link.ToBytesLength() <= maxSize;
        }

        protected override void UpdateSize(int size, bool isAdded)
        {
            if (isAdded)
            {
                currentSize += (long)size;
            }
            else
            {
                currentSize -= (long)size;
            }
        }
    }
}
