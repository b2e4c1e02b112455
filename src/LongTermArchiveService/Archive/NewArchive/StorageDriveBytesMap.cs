using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// A set or subset of the drive key, where all the keys are unique
    /// </summary>
    internal class StorageDriveBytesMap
    {
        private readonly object _objLocker = new();

        private readonly Dictionary<IStorageDrive, long> _mapBytes = new();

        /// <summary>
        /// A null key is ignored. Adding to an existing key accumulates; value may be negative.
        /// </summary>
        public void AddBytes(IStorageDrive key, long value)
        {
            lock (_objLocker)
            {
                if (key == null)
                {
                    return;
                }

                if (_mapBytes.ContainsKey(key))
                {
                    _mapBytes[key] += value;
                }
                else
                {
                    _mapBytes.Add(key, value);
                }
            }
        }

        /// <summary>
        /// Enumerates a copy taken under the lock, so the loop that follows is not affected
        /// when AddBytes changes the dictionary meanwhile.
        /// </summary>
        public Dictionary<IStorageDrive, long>.Enumerator GetEnumerator()
        {
            lock (_objLocker)
            {
                return new Dictionary<IStorageDrive, long>(_mapBytes).GetEnumerator();
            }
        }

        public bool TryGetValue(IStorageDrive storageDriveInfo, out long result)
        {
            lock (_objLocker)
            {
                return _mapBytes.TryGetValue(storageDriveInfo, out result);
            }
        }
    }
}
