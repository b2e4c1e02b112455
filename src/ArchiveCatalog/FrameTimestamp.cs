/*
 * Pairs a frame time, kept in DateTime binary form, with a long offset, and decodes the time on
 * demand. Equals2 compares the decoded DateTime values, which ignore DateTime.Kind, plus the
 * offsets.
 */
namespace ArchiveCatalog
{
    internal struct FrameTimestamp
    {
        private readonly long binaryTime;

        public readonly long frameOffset;
        public System.DateTime ToDateTime()
        {
            return System.DateTime.FromBinary(binaryTime);
        }

        public FrameTimestamp(System.DateTime time, long length)
        {
            binaryTime = time.ToBinary();
            frameOffset = length;
        }

        /// <summary>
        /// Two eight-byte longs give the fixed 16.
        /// </summary>
        public int SizeInBytes()
        {
            return 16;
        }

        public bool Equals2(object toCompare)
        {
            if (!(toCompare is FrameTimestamp))
            {
                return false;
            }
            FrameTimestamp other = (FrameTimestamp)toCompare;
            return ToDateTime().Equals(other.ToDateTime()) && frameOffset == other.frameOffset;
        }
    }
}
