/*
 * Routes archive reads and writes to one media container per storage container, keyed by the
 * storage container's id. A media description is resolved in two steps: the descriptions registry
 * gives a container id, and the dictionary built in the constructor gives the container. Each
 * thread caches the results of that lookup. The load, unload, info, index refresh, pending-counter
 * and deletion operations all fan out to every registered container; most of them iterate over a
 * snapshot of the dictionary's values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Writes and reads objects to/from a long-term archive.
    /// </summary>
    internal class ArchiveWriterReading : ArchiveWriterReadingBase
    {
        /// <summary>
        /// Maps a media description to the id of the container that holds it; read on every
        /// per-thread cache miss.
        /// </summary>
        private readonly IMediaDescriptionsInfo _mediaDescriptionsInfo;
        /// <summary>
        /// Filled only by the constructor, so the set of containers is fixed for this object's
        /// lifetime.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IMediaContainer> _mediaContainers = new ConcurrentDictionary<Guid, IMediaContainer>();
        /// <summary>
        /// Each thread gets its own dictionary, so the cache needs no locking. No entry is ever
        /// removed, so once a description is resolved, that thread keeps returning the same
        /// container even if the registry later maps the description elsewhere.
        /// </summary>
        private readonly ThreadLocal<Dictionary<MediaDescription, IMediaContainer>> _localCache = new ThreadLocal<Dictionary<MediaDescription, IMediaContainer>>(() => new Dictionary<MediaDescription, IMediaContainer>());

        public ArchiveWriterReading(IMediaDescriptionsInfo mediaDescriptionsInfo, List<IStorageContainer> storageContainers)
        {
            if (mediaDescriptionsInfo == null) throw new ArgumentNullException("mediaDescriptionsInfo");
            if (storageContainers == null) throw new ArgumentNullException("storageContainers");
            // A null list throws ArgumentNullException and an empty list throws
            // ArgumentOutOfRangeException, so there is always at least one container.
            if (storageContainers.Count < 1) throw new ArgumentOutOfRangeException("storageContainers");

            _mediaDescriptionsInfo = mediaDescriptionsInfo;

            foreach (IStorageContainer descriptor in storageContainers)
            {
                // A null element also throws ArgumentOutOfRangeException, even if earlier elements
                // were already added.
                if (descriptor == null) throw new ArgumentOutOfRangeException("storageContainers");

                // TryAdd ignores a repeated ContainerId, so the first descriptor with a given id
                // wins and later ones are dropped without an error.
                _mediaContainers.TryAdd(descriptor.ContainerId, new MediaContainer(descriptor));
            }
        }

        /// <summary>
        /// Возвращает контейнер для архива.
        /// </summary>
        /// <param name="mediaDescription"></param>
        /// <returns></returns>
        protected override IMediaContainer GetMediaContainer(MediaDescription mediaDescription)
        {
            IMediaContainer mediaContainer;

            // Only a found container is cached. A miss is looked up again on the next call, so a
            // channel registered after a write or read for it failed on this thread is found.
            if (!_localCache.Value.TryGetValue(mediaDescription, out mediaContainer))
            {
                MediaDescriptionInfo mediaDescriptionInfo;
                // Returns null when the description is unknown to the registry, or when its
                // container id has no registered container.
                if (_mediaDescriptionsInfo.TryGetMediaDescriptionInfo(mediaDescription, out mediaDescriptionInfo))
                {
                    if (!_mediaContainers.TryGetValue(mediaDescriptionInfo.MediaContainerId, out mediaContainer))
                    {
                        mediaContainer = null;
                    }
                }

                if (mediaContainer != null)
                {
                    _localCache.Value.Add(mediaDescription, mediaContainer);
                }
            }

            return mediaContainer;
        }

        /// <summary>
        /// Найти контейнер, который работает с указанным диском
        /// </summary>
        /// <param name="driveId"></param>
        /// <returns></returns>
        protected override IMediaContainer GetMediaContainer(Guid driveId)
        {
            return _mediaContainers.First().Value;
        }

        public override void LoadArchive()
        {
            // ToList takes a snapshot, so the loop enumerates a fixed list rather than the live
            // concurrent dictionary.
            foreach (IMediaContainer mediaContainer in _mediaContainers.Values.ToList())
            {
                mediaContainer.LoadAchive();
            }
        }

        public override void UnloadAchive()
        {
            foreach (IMediaContainer mediaContainer in _mediaContainers.Values.ToList())
            {
                mediaContainer.UnloadAchive();
            }
        }

        public override ArchiveStateInfo GetArchiveInfo()
        {
            List<IMediaContainer> mediaContainers = _mediaContainers.Values.ToList();

            List<ArchiveDescriptionInfo> archiveDescriptionInfos = new List<ArchiveDescriptionInfo>();
            foreach (IMediaContainer mediaContainer in mediaContainers)
            {
                // The combined list follows the dictionary's enumeration order, which is not
                // guaranteed to be stable.
                archiveDescriptionInfos.AddRange(mediaContainer.GetArchiveDescriptionInfos());
            }

            return new ArchiveStateInfo(archiveDescriptionInfos);
        }

        /// <summary>
        /// Refresh index files.
        /// </summary>
        public void UpdateDescriptionsFiles()
        {
            foreach (IMediaContainer mediaContainer in _mediaContainers.Values.ToList())
            {
                mediaContainer.UpdateDescriptionsFiles();
            }
        }

        /// <summary>
        /// Get the list of media descriptions.
        /// </summary>
        /// <returns></returns>
        public MediaDescriptionList GetMediaDescriptionList()
        {
            return _mediaDescriptionsInfo.ToMediaDescriptionList();
        }


        /// <summary>
        /// Get the number of streams recorded in the buffers.
        /// </summary>
        /// <returns></returns>
        public Archiving.IArchivePendingWriteCounters GetPendingWriteCounters()
        {
            List<IMediaContainer> mediaContainers = _mediaContainers.Values.ToList();

            Archiving.ArchivePendingWriteCounters archivePendingWriteCounters = new Archiving.ArchivePendingWriteCounters();

            foreach (IMediaContainer mediaContainer in mediaContainers)
            {
                // Each container's counters are merged into one total through Add.
                archivePendingWriteCounters.Add(mediaContainer.GetPendingWriteCounters());
            }

            return archivePendingWriteCounters;
        }
        public void DeleteFilesForCameras(IEnumerable<Guid> camerasIds)
        {
            // Every container receives the same sequence of ids, so a lazy sequence is enumerated
            // once per container.
            foreach (var mediaContainer in _mediaContainers.Values)
            {
                mediaContainer.DeleteFilesForSources(camerasIds);
            }
            
        }

        public void ShrinkAndCloseFileForCamera(Guid cameraId)
        {
            // Descriptions are collected from all containers and filtered by SrcId. Every
            // container is then handed every matching description, not only the ones it holds.
            List<MediaDescription> mediaDescriptions = GetArchiveInfo().GetDescriptions().Where(description => description.SrcId == cameraId).ToList();
            foreach (IMediaContainer mediaContainer in _mediaContainers.Values)
            {
                foreach (MediaDescription mediaDescription in mediaDescriptions)
                {
                    mediaContainer.ShrinkAndCloseFile(mediaDescription);
                }
            }
        }
    }
}
