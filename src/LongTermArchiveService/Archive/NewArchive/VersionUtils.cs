/*
 * Writes and reads the 7-byte header that opens every serialized MediaChunk: a marker byte, the
 * major and minor version, and a 4-byte length.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    public static class VersionUtils
    {
        public static byte VersionMarker = (byte)'\x1F';
        public static ConvertingVersion CurrentVersion = new ConvertingVersion() { MajorVersion = 1, MinorVersion = 11 };

        /// <summary>
        /// Moves offset past the header so the caller continues writing after it. The length uses
        /// BitConverter, so it is in the machine's byte order.
        /// </summary>
        public static void WriteVersion(byte[] bytes, ref int offset, int payloadLength)
        {
            bytes[offset++] = VersionMarker;
            bytes[offset++] = CurrentVersion.MajorVersion;
            bytes[offset++] = CurrentVersion.MinorVersion;

            Buffer.BlockCopy(BitConverter.GetBytes(payloadLength), 0, bytes, offset, 4);
            offset += 4;
        }

        public static ConvertingVersion ReadVersion(byte[] bytes, ref int offset, out int payloadLength)
        {
            // The offset has already moved past the marker byte when this throws.
            if (bytes[offset++] != VersionMarker)
                throw new ArchiveInternalException("The presence marker is not found.");

            var majorVersion = bytes[offset++];
            var minorVersion = bytes[offset++];

            payloadLength = BitConverter.ToInt32(bytes, offset);
            offset += 4;

            // The version is returned but not compared with CurrentVersion.
            return new ConvertingVersion() { MajorVersion = majorVersion, MinorVersion = minorVersion };
        }

        /// <summary>
        /// 7 is 1 marker byte, plus 2 version bytes, plus a 4-byte length.
        /// </summary>
        public static int VersionInfoLength
        {
            get { return 7; }
        }
    }
}
