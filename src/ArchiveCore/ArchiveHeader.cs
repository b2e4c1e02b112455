/*
 * Defines a fixed-size header record holding a start offset, a byte count and an ArchiveLocation,
 * with a 32-byte signature used to recognise header packets among read data.
 */
namespace ArchiveCore
{
    internal class ArchiveHeader
    {
        public readonly long startOffset;

        public readonly long byteCount;

        public readonly ArchiveLocation origin;

        public static readonly byte[] signature = new byte[] { 95, 218, 223, 101, 65, 223, 163, 219, 20, 226, 119, 124, 249, 6, 155, 115, 116, 28, 99, 213, 195, 234, 175, 23, 117, 243, 155, 71, 0, 26, 26, 112 };

        public ArchiveHeader() : this(0L, 0L, default(ArchiveLocation)) { }

        public ArchiveHeader(long currentTime, long readTime, ArchiveLocation sourceBitrateKilobits)
        {
            startOffset = currentTime;
            byteCount = readTime;
            origin = sourceBitrateKilobits;
        }
        
        /// <summary>
        /// Get size of header 
        /// </summary>
        public static int GetSignatureSize()
        {
            // Total size is the location's serialized size plus two longs (16 bytes) plus the 32
            // signature bytes, so a location of N bytes gives N + 48.
            return ArchiveLocation.GetSize() + sizeof(long) * 2 + signature.Length;
        }

        /// <summary>
        /// Is meta data packet 
        /// </summary>
        public static bool MatchesSignature(ArchiveReader dataPacket)
        {
            // A packet of any other length is rejected before any byte is read; only the leading
            // signature bytes are compared, and the remaining bytes are not checked.
            if (dataPacket.GetLength() != GetSignatureSize())
            {
                return false;
            }
            for (int i = 0; i < signature.Length; i++)
            {
                if (signature[i] != dataPacket.GetByte(i))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
