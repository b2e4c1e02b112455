/*
 * Stores one value per file in a three-level map: media description, then folder id, then file id,
 * with the file's FileInitializer kept beside its value. Lookup, removal and counting walk the
 * same three levels and return false or 0 as soon as a level is missing. Removal drops a folder
 * level once its last file is gone, but the description level is kept. The class has no locking of
 * its own.
 */
using System;
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Словарь с кешированием по информации файла
    /// </summary>
    /// <typeparam name="T"></typeparam>
    class FileInitializerDictionary<T>
    {
        /// <summary>
        /// Keys rely on MediaDescriptionInternal's equality and hash, so two descriptions that
        /// compare equal share one holder.
        /// </summary>
        private readonly Dictionary<MediaDescriptionInternal, MediaDescriptionHolder<T>> _descriptionHolders = new Dictionary<MediaDescriptionInternal, MediaDescriptionHolder<T>>();

        /// <inheritdoc cref="IDictionary{TKey,TValue}.Add(TKey,TValue)"/>
        public void SetValue(IFileInitializer fileInitializer, T data)
        {
            // Levels are created on demand, so the first value for a new description and folder
            // builds both holders.
            if (!_descriptionHolders.TryGetValue(fileInitializer.Description, out MediaDescriptionHolder<T> mediaDescriptionHolder))
            {
                mediaDescriptionHolder = new MediaDescriptionHolder<T>();
                _descriptionHolders.Add(fileInitializer.Description, mediaDescriptionHolder);
            }

            if (!mediaDescriptionHolder.FolderHolders.TryGetValue(fileInitializer.FolderId, out FolderHolder<T> folderHolder))
            {
                folderHolder = new FolderHolder<T>();
                mediaDescriptionHolder.FolderHolders.Add(fileInitializer.FolderId, folderHolder);
            }

            // The indexer overwrites an existing entry for the same FileId, where Add would throw.
            // The cast fails for any IFileInitializer that is not a FileInitializer.
            folderHolder.DataMap[fileInitializer.FileId] =
                new KeyValuePair<FileInitializer, T>((FileInitializer)fileInitializer, data);
        }

        /// <inheritdoc cref="IDictionary{TKey,TValue}.TryGetValue(TKey,out TValue)"/>
        public bool TryGetValue(IFileInitializer fileInitializer, out T value)
        {
            // The out value stays default whenever a level is missing.
            value = default;

            if (!_descriptionHolders.TryGetValue(fileInitializer.Description, out MediaDescriptionHolder<T> mediaDescriptionHolder)) return false;

            if (!mediaDescriptionHolder.FolderHolders.TryGetValue(fileInitializer.FolderId, out FolderHolder<T> folderHolder)) return false;

            if (!folderHolder.DataMap.TryGetValue(fileInitializer.FileId, out KeyValuePair<FileInitializer, T> pair)) return false;

            value = pair.Value;
            return true;
        }

        /// <inheritdoc cref="IDictionary{TKey,TValue}.Remove(TKey)"/>
        public bool TryDeleteValue(IFileInitializer fileInitializer)
        {
            if (!_descriptionHolders.TryGetValue(fileInitializer.Description, out MediaDescriptionHolder<T> mediaDescriptionHolder)) return false;

            if (!mediaDescriptionHolder.FolderHolders.TryGetValue(fileInitializer.FolderId, out FolderHolder<T> folderHolder)) return false;

            // Because of this lookup, delete is always true once the Remove call below is reached.
            if (!folderHolder.DataMap.TryGetValue(fileInitializer.FileId, out _)) return false;

            bool delete = folderHolder.DataMap.Remove(fileInitializer.FileId);

            // Only the emptied folder holder is removed; an emptied description holder stays in
            // the map.
            if (folderHolder.DataMap.Count == 0)
                mediaDescriptionHolder.FolderHolders.Remove(fileInitializer.FolderId);
            return delete;
        }

        /// <inheritdoc cref="IEnumerable{T}.GetEnumerator()"/>
        public IEnumerable<KeyValuePair<FileInitializer, T>> GetEnumerator()
        {
            foreach (var descriptionHolder in _descriptionHolders)
            {
                foreach (var folderHolder in descriptionHolder.Value.FolderHolders)
                {
                    foreach (var dataMap in folderHolder.Value.DataMap)
                    {
                        yield return dataMap.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Get count of files in folder by desctription.
        /// </summary>
        public int FilesCount(MediaDescriptionInternal description, Guid folderId)
        {
            // A missing description or folder yields 0 instead of an exception.
            if (!_descriptionHolders.TryGetValue(description, out MediaDescriptionHolder<T> mediaDescriptionHolder)) return 0;

            if (!mediaDescriptionHolder.FolderHolders.TryGetValue(folderId, out FolderHolder<T> folderHolder)) return 0;

            return folderHolder.DataMap.Count;
        }

        private class MediaDescriptionHolder<T>
        {
            public readonly Dictionary<Guid, FolderHolder<T>> FolderHolders =
                new Dictionary<Guid, FolderHolder<T>>();
        }

        private class FolderHolder<T>
        {
            public readonly Dictionary<Guid, KeyValuePair<FileInitializer, T>> DataMap = new Dictionary<Guid, KeyValuePair<FileInitializer, T>>(); // <FileId, Data>
        }
    }
}
