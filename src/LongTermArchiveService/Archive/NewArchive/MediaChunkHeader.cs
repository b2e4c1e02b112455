/*
 * Holds a chunk's position in its file. Two headers compare equal by that position alone.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    public class MediaChunkHeader
    {
        public long CurFilePosition;

        public MediaChunkHeader(long curFilePosition)
        {
            CurFilePosition = curFilePosition;
        }
        
        public override bool Equals(object obj)
        {
            // An instance of any MediaChunkHeader subclass with the same position also compares
            // equal.
            if (!(obj is MediaChunkHeader)) return false;
            return Equals((MediaChunkHeader)obj);
        }

        protected bool Equals(MediaChunkHeader other)
        {
            return CurFilePosition == other.CurFilePosition;
        }
    }
}
