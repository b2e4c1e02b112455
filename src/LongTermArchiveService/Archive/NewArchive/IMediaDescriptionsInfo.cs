/*
 * Maps media descriptions, in both public and internal form, to a MediaDescriptionInfo through
 * lookups that report success as a bool with an out value. It also yields thinning rules for a
 * description and converts the whole mapping to and from a MediaDescriptionList.
 */
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IMediaDescriptionsInfo
    {
        void SetInfoForMediaDescription(MediaDescriptionInternal mediaDescriptionInternal, MediaDescriptionInfo info);
        bool TryGetMediaDescriptionInfo(MediaDescription mediaDescription, out MediaDescriptionInfo value);
        bool TryGetMediaDescriptionInfo(MediaDescriptionInternal mediaDescriptionInternal, out MediaDescriptionInfo value);
        List<ThinningRule> GetThinningRules(MediaDescription mediaDescription);
        MediaDescriptionList ToMediaDescriptionList();
        void UpdateFromMediaDescriptionList(MediaDescriptionList mediaDescriptionList);
    }
}
