using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace App.Archive
{
    internal class InMemoryFileInfoStore : FrameDispatcher
    {
        private readonly ConcurrentDictionary<FrameSource2, pHj1o9L5Zi7LTmxk8xk> infos = new ConcurrentDictionary<FrameSource2, pHj1o9L5Zi7LTmxk8xk>();

        public void Store(FrameSource2 source, pHj1o9L5Zi7LTmxk8xk info)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Storing the same source again replaces the earlier info.
            infos[source] = info;
        }

        public bool TryGetInfoForIndex(FrameSource frameSource, out pHj1o9L5Zi7LTmxk8xk info)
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

            // On a miss the out value is set to pHj1o9L5Zi7LTmxk8xk.DefaulMediaDescriptionInfo rather than left
            // null.
            info = pHj1o9L5Zi7LTmxk8xk.DefaulMediaDescriptionInfo;
            return false;
        }

        public bool TryGetInfo(FrameSource2 source, out pHj1o9L5Zi7LTmxk8xk info)
        {
            if (infos.TryGetValue(source, out info))
            {
                return true;
            }

            info = pHj1o9L5Zi7LTmxk8xk.DefaulMediaDescriptionInfo;
            return false;
        }

        public List<Uj2CtuCIZeF6N0xuhYT> GetLinks(FrameSource frameSource)
        {
            List<Uj2CtuCIZeF6N0xuhYT> list = new List<Uj2CtuCIZeF6N0xuhYT>();
            // Sources with no stored info are skipped, so the list may come back shorter than the
            // list of sources, or empty.
            foreach (FrameSource2 source in FrameSource2.GetMediaDescriptionsInternal(frameSource))
            {
                if (TryGetInfo(source, out pHj1o9L5Zi7LTmxk8xk info))
                {
                    list.Add(info.ThinningRule);
                }
            }

            return list;
        }

        /// <summary>
        /// ToArray takes a point-in-time copy of the concurrent dictionary.
        /// </summary>
        public OYfuyDL9eOC5BtZr9sC Snapshot()
        {
            return new OYfuyDL9eOC5BtZr9sC(infos.ToArray());
        }

        public void Restore(OYfuyDL9eOC5BtZr9sC snapshot)
        {
            // Iterate through the dictionary and add each item to the concurrent dictionary  
            foreach (var item in snapshot.Pairs())
            {
                Store(item.Key, item.Value);
            }
        }
    }
}
