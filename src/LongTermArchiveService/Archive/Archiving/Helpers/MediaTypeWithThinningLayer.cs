/*
 * Pairs a media type with a thinning layer and builds a directory name from them. A media type
 * whose numeric value is 2 gives 2 at layer 0 and 2.1 at layer 1; zero or negative layers add no
 * suffix.
 */
using LongTermArchiveService.Archive.NewArchive;
namespace LongTermArchiveService.Archive.Archiving.Helpers
{
    internal class MediaTypeWithThinningLayer
    {
        public readonly MediaTypes MediaTypes;
        public readonly int ThinningLayer;

        public string DirectoryName => ThinningLayer > 0 ? $"{(int) MediaTypes}.{ThinningLayer}" : $"{(int) MediaTypes}";

        public MediaTypeWithThinningLayer(MediaTypes mediaTypes, int thinningLayer)
        {
            MediaTypes = mediaTypes;
            ThinningLayer = thinningLayer;
        }
    }
}
