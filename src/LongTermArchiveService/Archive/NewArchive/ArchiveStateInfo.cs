/*
 * Answers aggregate queries over a list of ArchiveDescriptionInfo entries. It can return the
 * earliest or latest time, the total size or the distinct descriptions, filtered by a list of
 * source ids or by one source, archive type and media type. Every time query returns null when
 * nothing matches, because Enumerable.Min and Max throw on an empty sequence. The size query
 * returns 0 instead. The list is used by reference for every query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace LongTermArchiveService.Archive.NewArchive
{
    public class ArchiveStateInfo
    {
        private readonly List<ArchiveDescriptionInfo> _archiveDescriptionInfos;


        public ArchiveStateInfo(List<ArchiveDescriptionInfo> list)
        {
            // The caller's list itself is kept, not a copy, so later changes to it show up in
            // every query.
            _archiveDescriptionInfos = list;
        }

        public IEnumerable<ArchiveDescriptionInfo> GetArchiveDescriptionInfos()
        {
            return _archiveDescriptionInfos;
        }

        /// <summary>
        /// This is an iterator, so the filter runs only when the result is enumerated. It reads the
        /// list as it is at that moment.
        /// </summary>
        public IEnumerable<ArchiveDescriptionInfo> GetArchiveDescriptionInfos(ArchiveTypes archiveType,
            MediaTypes mediaType)
        {
            foreach (var info in _archiveDescriptionInfos)
            {
                if (info.Description.ArchiveType == archiveType && info.Description.MediaType == mediaType)
                {
                    yield return info;
                }
            }
        }

        /// <summary>
        /// Only entries whose SrcId appears in channelsInConfig count, across all of their archive
        /// types, media types and thinning layers.
        /// </summary>
        public DateTime? GetMinTimeUtc(List<Guid> channelsInConfig)
        {
            List<ArchiveDescriptionInfo> list = GetDescriptionInfosInConfig(channelsInConfig);

            // This check is needed because Min over an empty list of DateTime throws
            // InvalidOperationException.
            if (!list.Any()) return null;

            return list.Min(info => info.MinTimeUtc);
        }


        public DateTime? GetMinTimeUtc()
        {
            if (!_archiveDescriptionInfos.Any()) return null;

            return _archiveDescriptionInfos.Min(info => info.MinTimeUtc);
        }

        public DateTime? GetMaxTimeUtc()
        {
            if (!_archiveDescriptionInfos.Any()) return null;

            return _archiveDescriptionInfos.Max(info => info.MaxTimeUtc);
        }

        /// <summary>
        /// Filters by type first, then by source. Entries for the same source at different thinning
        /// layers all take part in the minimum.
        /// </summary>
        public DateTime? GetMinTimeUtc(Guid srcId, ArchiveTypes archiveType, MediaTypes mediaType)
        {
            var list = GetArchiveDescriptionInfos(archiveType, mediaType).Where(info => info.Description.SrcId == srcId).ToList();

            if (!list.Any()) return null;

            return list.Min(info => info.MinTimeUtc);
        }


        public DateTime? GetMaxTimeUtc(Guid srcId, ArchiveTypes archiveType, MediaTypes mediaType)
        {
            var list = GetArchiveDescriptionInfos(archiveType, mediaType).Where(info => info.Description.SrcId == srcId).ToList();

            if (!list.Any()) return null;

            return list.Max(info => info.MaxTimeUtc);
        }


        /// <summary>
        /// The size is summed over every matching entry. Two thinning layers of one source both add
        /// their bytes.
        /// </summary>
        public long GetTotalArchiveSizeInBytes(List<Guid> channelsInConfig)
        {
            var list = GetDescriptionInfosInConfig(channelsInConfig);

            if (!list.Any()) return 0;

            return list.Sum(info => info .TotalArchiveSizeInBytes);
        }

        public List<MediaDescription> GetDescriptions()
        {
            var infos = GetArchiveDescriptionInfos();

            var descriptions = new List<MediaDescription>();

            foreach (var info in infos)
            {
                var description = info.Description;

                // Contains uses MediaDescription equality, so entries that differ only in thinning
                // layer give one description. The order in which descriptions first appear is
                // kept.
                if (!descriptions.Contains(description))
                {
                    descriptions.Add(description);
                }
            }

            return descriptions;
        }

        /// <summary>
        /// List.Contains does a linear search of channelsInConfig for each entry.
        /// </summary>
        private List<ArchiveDescriptionInfo> GetDescriptionInfosInConfig(List<Guid> channelsInConfig)
        {
            return _archiveDescriptionInfos
                .Where(info => channelsInConfig.Contains(info.Description.SrcId))
                .ToList();
        }
    }
}
