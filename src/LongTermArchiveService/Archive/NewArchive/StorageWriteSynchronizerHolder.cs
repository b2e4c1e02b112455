/*
 * Keeps one StorageWriteSynchronizer per media description in a concurrent dictionary. Each
 * synchronizer carries a lock object, the current file writer and a few per-description write
 * fields.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class StorageWriteSynchronizer
    {
        public readonly object ObjLocker = new object();
        public IFileWriter FileWriter;
        public int WriteSequenceNumber = 0;
        public int LastWroteDependencesCount = -1;
        public bool ArchiveRoutineWasTerminated;
    }

    internal class StorageWriteSynchronizerHolder
    {
        private readonly ConcurrentDictionary<MediaDescriptionInternal, StorageWriteSynchronizer> _mediaDesciptionLockersMap =
            new ConcurrentDictionary<MediaDescriptionInternal, StorageWriteSynchronizer>();

        /// <summary>
        /// Two racing callers may each build a synchronizer; GetOrAdd keeps the first, and both
        /// callers return that registered instance.
        /// </summary>
        public StorageWriteSynchronizer GetSynchronizer(MediaDescriptionInternal mediaDescription)
        {
            // Checking first avoids building a new synchronizer when one is already registered.
            if (!_mediaDesciptionLockersMap.TryGetValue(mediaDescription, out StorageWriteSynchronizer result))
            {
                result = new StorageWriteSynchronizer();
                result = _mediaDesciptionLockersMap.GetOrAdd(mediaDescription, result);
            }
            
            return result;
        }

        public ICollection<MediaDescriptionInternal> GetMediaDescriptions()
        {
            // ConcurrentDictionary.Keys returns a snapshot copy, so later additions do not appear
            // in the returned collection.
            return _mediaDesciptionLockersMap.Keys;
        }

        public IEnumerator<KeyValuePair<MediaDescriptionInternal, StorageWriteSynchronizer>> GetEnumerator()
        {
            // The enumerator may run while entries are being added and may or may not include
            // them.
            return _mediaDesciptionLockersMap.GetEnumerator();
        }
    }
}
