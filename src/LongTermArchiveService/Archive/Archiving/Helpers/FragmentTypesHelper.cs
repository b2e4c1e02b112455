/*
 * Maps a media description's thinning layer to a fragment type: layer 0 gives Normal, 1 gives
 * Thinning and 2 gives ExtraThinning. Any other value, negative or above 2, also falls back to
 * Normal.
 */
using LongTermArchiveService.Archive.NewArchive;
namespace LongTermArchiveService.Archive.Archiving.Helpers
{
    internal static class FragmentTypesHelper
    {
        internal static FragmentTypes GetFragmentType(MediaDescriptionInternal mediaDescriptionInternal)
        {
            switch (mediaDescriptionInternal.ThinningLayer)
            {
                case 0:
                    return FragmentTypes.Normal;
                case 1:
                    return FragmentTypes.Thinning;
                case 2:
                    return FragmentTypes.ExtraThinning;
                default:
                    return FragmentTypes.Normal;
            }
        }
    }
}
