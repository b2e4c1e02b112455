/*
 * Keeps one MediaDescriptionInfo per FrameSource2 in a ConcurrentDictionary, so stores and lookups
 * can run from several threads. Lookups by FrameSource go through the FrameSource2 values that
 * GetMediaDescriptionsInternal returns. Snapshot and Restore copy the pairs out and back in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace App.Archive
{
    internal class InMemoryFileInfoStore : FrameDispatcher
    {
        private readonly ConcurrentDictionary<FrameSource2, MediaDescriptionInfo> infos = new ConcurrentDictionary<FrameSource2, MediaDescriptionInfo>();

        public void Store(FrameSource2 source, MediaDescriptionInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // The indexer adds or overwrites, so the last Store for a source wins.
            infos[source] = info;
        }

        public bool TryGetInfoForIndex(FrameSource frameSource, out MediaDescriptionInfo info)
        {
            // A FrameSource is checked through each FrameSource2 that GetMediaDescriptionsInternal returns, in that
            // order, and the first stored match wins.
            foreach (FrameSource2 source in FrameSource2.GetMediaDescriptionsInternal(frameSource))
            {
                if (infos.TryGetValue(source, out info))
                {
                    return true;
                }
            }

            // On a miss the out value is set to MediaDescriptionInfo.DefaulMediaDescriptionInfo rather than left
            // null.
            info = MediaDescriptionInfo.DefaulMediaDescriptionInfo;
            return false;
        }

        public bool TryGetInfo(FrameSource2 source, out MediaDescriptionInfo info)
        {
            if (infos.TryGetValue(source, out info))
            {
                return true;
            }

            info = MediaDescriptionInfo.DefaulMediaDescriptionInfo;
            return false;
        }

        /// <summary>
        /// Collects the thinning rule of each matching source in GetMediaDescriptionsInternal order
        /// and skips misses; the list is empty when nothing matches.
        /// </summary>
        public List<ThinningRule> GetLinks(FrameSource frameSource)
        {
            List<ThinningRule> list = new List<ThinningRule>();
            foreach (FrameSource2 source in FrameSource2.GetMediaDescriptionsInternal(frameSource))
            {
                if (TryGetInfo(source, out MediaDescriptionInfo info))
                {
                    list.Add(info.ThinningRule);
                }
            }

            return list;
        }

        public MediaDescriptionList Snapshot()
        {
            // ConcurrentDictionary.ToArray copies the pairs at one moment, so later stores do not
            // change the snapshot.
            return new MediaDescriptionList(infos.ToArray());
        }

        /// <summary>
        /// Restore merges: entries absent from the snapshot stay, and each pair passes through
        /// Store, so a pair with a null info throws after the earlier pairs are stored.
        /// </summary>
        public void Restore(MediaDescriptionList snapshot)
        {
            // Iterate through the dictionary and add each item to the concurrent dictionary  
            foreach (var item in snapshot.Pairs())
            {
                Store(item.Key, item.Value);
            }
        }
    }
}
