/*
 * Routes storage operations across several storage containers keyed by id: a drive description is
 * mapped through the media descriptions to a record whose id selects a container, and bulk
 * operations such as stop, flush, reset, delete and unregister are applied to every container.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace ArchiveCore
{
    internal class MultiDriveStorageProvider : StorageProviderBase
    {
        private readonly MediaDescriptionsInfo descriptionsInfo;
        private readonly ConcurrentDictionary<Guid, StorageContainer> storages = new ConcurrentDictionary<Guid, StorageContainer>();
        /// <summary>
        /// Per-thread cache of description-to-container lookups, so each thread uses its own plain
        /// Dictionary without contention; entries are never removed.
        /// </summary>
        private readonly ThreadLocal<Dictionary<DriveDescription, StorageContainer>> storageCache = new ThreadLocal<Dictionary<DriveDescription, StorageContainer>>(() => new Dictionary<DriveDescription, StorageContainer>());

        public MultiDriveStorageProvider(MediaDescriptionsInfo mediaDescriptionsInfo, List<StorageContainerInfo> storageContainers)
        {
            if (mediaDescriptionsInfo == null)
            {
                throw new ArgumentNullException("mediaDescriptionsInfo");
            }
            if (storageContainers == null)
            {
                throw new ArgumentNullException("storageContainers");
            }
            // An empty list throws ArgumentOutOfRangeException, as does a null entry met during
            // the loop.
            if (storageContainers.Count < 1)
            {
                throw new ArgumentOutOfRangeException("storageContainers");
            }
            descriptionsInfo = mediaDescriptionsInfo;
            foreach (var s in storageContainers)
            {
                if (s == null)
                {
                    throw new ArgumentOutOfRangeException("storageContainers");
                }
                // TryAdd keeps the first container for a repeated id and ignores later ones.
                storages.TryAdd(s.GetId(), new DriveStorageContainer(s));
            }
        }

        protected override StorageContainer GetStorageByDescription(DriveDescription archiveReference)
        {
            StorageContainer result;
            if (!storageCache.Value.TryGetValue(archiveReference, out result))
            {
                ArchiveRecord description;
                if (descriptionsInfo.TryGetRecord(archiveReference, out description))
                {
                    // The record's Id is used as the container key.
                    Guid storageContainerId = description.Id;
                    if (!storages.TryGetValue(storageContainerId, out result))
                    {
                        result = null;
                    }
                }
                // Misses are cached as null too, so a description with no record or no matching
                // container keeps resolving to null on this thread.
                storageCache.Value.Add(archiveReference, result);
            }
            return result;
        }

        protected override StorageContainer GetStorageById(Guid driveId)
        {
            return storages.First().Value;
        }

        public override void StopAll()
        {
            foreach (var w in storages.Values.ToList())
            {
                w.Stop();
            }
        }
        
        public override void FlushAll()
        {
            foreach (var w in storages.Values.ToList())
            {
                w.Flush();
            }
        }
        
        public override DescriptionCollection GetAllDescriptions()
        {
            // Descriptions are concatenated in container enumeration order, and duplicates across
            // containers are kept.
            List<StorageContainer> driveOutputAccessorsList = storages.Values.ToList();
            var mergedList = new List<DescriptionItem>();
            foreach (var accessor in driveOutputAccessorsList)
            {
                mergedList.AddRange(accessor.GetDescriptions());
            }
            return new DescriptionCollection(mergedList);
        }

        public void ResetAll()
        {
            foreach (var w in storages.Values.ToList())
            {
                w.Reset();
            }
        }

        public MediaDescriptions GetMediaDescriptions()
        {
            return descriptionsInfo.GetDescriptions();
        }

        public ArchiveQueues GetStatusSnapshot()
        {
            var driveOutputAccessorsList = storages.Values.ToList();
            var driveInfo = new ArchiveQueueOptions();
            foreach (var accessor in driveOutputAccessorsList)
            {
                driveInfo.Add(accessor.GetStatus());
            }
            return driveInfo;
        }

        public void DeleteFiles(IEnumerable<Guid> filesRequiredForArchivation)
        {
            foreach (var w in storages.Values)
            {
                // The same sequence is handed to every container, so a lazily produced sequence is
                // enumerated again for each one.
                w.DeleteFiles(filesRequiredForArchivation);
            }
        }

        public void UnregisterDrive(Guid streamId)
        {
            // Matching descriptions from all containers are collected into a list first, so
            // removal does not disturb the query; each is then removed from every container, not
            // only the one it came from.
            var descriptions = GetAllDescriptions().GetItems().Where(description => description.StreamId == streamId).ToList();

            foreach (var accessor in storages.Values)
            {
                foreach (var description in descriptions)
                {
                    accessor.RemoveDescription(description);
                }
            }
        }
    }
}
