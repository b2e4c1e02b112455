/*
 * Serializes one frame's id, encoding format, optional additional bytes and payload into a
 * caller's byte buffer, reads them back, and compares two instances by content. The layout is
 * version info, a 24-byte frame id, the format as an int, the additional length and bytes, then
 * the payload length and bytes. Integers use BitConverter's machine byte order. ToBytesLength
 * gives the exact size that ToBytes writes.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class MediaChunkSerializeable
    {
        private const int FrameIdLength = 24;

        public RealTimeFrameProviding.FrameId FrameId;

        public FrameEncodingFormats EncodingFormat;

        public byte[] AdditionalBytes;

        public byte[] PayloadBytes;


        /// <summary>
        /// The buffer must hold at least toBytesOffset plus ToBytesLength bytes, and PayloadBytes
        /// must be non-null because its Length is read. A null AdditionalBytes is written as length
        /// 0 with no bytes after it.
        /// </summary>
        public void ToBytes(byte[] toBytes, int toBytesOffset)
        {
            var curOffset = toBytesOffset;

            // curOffset is passed by reference so the version writer can move it past the version
            // info before the frame id is copied.
            VersionUtils.WriteVersion(toBytes, ref curOffset, ToBytesLength);

            Buffer.BlockCopy(FrameId.ToByteArray(), 0, toBytes, curOffset, FrameIdLength);
            curOffset += FrameIdLength;

            Buffer.BlockCopy(BitConverter.GetBytes((int)EncodingFormat), 0, toBytes, curOffset, sizeof(int));
            curOffset += sizeof(int);

            Buffer.BlockCopy(BitConverter.GetBytes(AdditionalBytes == null ? 0 : AdditionalBytes.Length), 0, toBytes, curOffset, sizeof(int));
            curOffset += sizeof(int);
            if (AdditionalBytes != null)
            {
                Buffer.BlockCopy(AdditionalBytes, 0, toBytes, curOffset, AdditionalBytes.Length);
                curOffset += AdditionalBytes.Length;
            }

            Buffer.BlockCopy(BitConverter.GetBytes(PayloadBytes.Length), 0, toBytes, curOffset, sizeof(int));
            curOffset += sizeof(int);
            Buffer.BlockCopy(PayloadBytes, 0, toBytes, curOffset, PayloadBytes.Length);
        }

        public void FromBytes(byte[] fromBytes, int fromBytesOffset)
        {
            var curOffset = fromBytesOffset;

            // The stored version is skipped and discarded, and the rest is read with the same
            // layout whatever it says.
            VersionUtils.ReadVersion(fromBytes, ref curOffset, out int _);

            FrameId.FromByteArray(fromBytes, curOffset);
            curOffset += FrameIdLength;

            EncodingFormat = (FrameEncodingFormats)BitConverter.ToInt32(fromBytes, curOffset);
            curOffset += sizeof(int);

            var additionalBytesLength = BitConverter.ToInt32(fromBytes, curOffset);
            curOffset += sizeof(int);
            // A length of 0 is read back as null, so an empty AdditionalBytes array comes back as
            // null after a round trip; IsSame treats null and empty as equal.
            if (additionalBytesLength > 0)
            {
                AdditionalBytes = new byte[additionalBytesLength];
                Buffer.BlockCopy(fromBytes, curOffset, AdditionalBytes, 0, additionalBytesLength);
                curOffset += additionalBytesLength;
            }
            else
            {
                AdditionalBytes = null;
            }

            var payloadBytesLength = BitConverter.ToInt32(fromBytes, curOffset);
            curOffset += sizeof(int);
            PayloadBytes = new byte[payloadBytesLength];
            Buffer.BlockCopy(fromBytes, curOffset, PayloadBytes, 0, payloadBytesLength);
        }

        /// <summary>
        /// Example: with null AdditionalBytes and a 100-byte payload, this is VersionInfoLength
        /// plus 24 + 4 + 4 + 0 + 4 + 100, which is VersionInfoLength + 136.
        /// </summary>
        public int ToBytesLength => VersionUtils.VersionInfoLength + FrameIdLength + sizeof(int) + sizeof(int) + (AdditionalBytes == null ? 0 : AdditionalBytes.Length) + sizeof(int) + PayloadBytes.Length;

        /// <summary>
        /// Compares by content. Format, frame id and payload length must match. The additional
        /// bytes must be both absent, absent against empty, or of equal length, and are then
        /// compared byte by byte, as is the payload. Anything that is not a MediaChunkSerializeable
        /// gives false.
        /// </summary>
        public bool IsSame(object other)
        {
            if (!(other is MediaChunkSerializeable chunkOther))
            {
                return false;
            }

            if (
                chunkOther.EncodingFormat.Equals(EncodingFormat) &&
                chunkOther.FrameId.Equals(FrameId) &&
                chunkOther.PayloadBytes.Length == PayloadBytes.Length &&
                ((chunkOther.AdditionalBytes == null && AdditionalBytes == null) ||
                 (chunkOther.AdditionalBytes == null && AdditionalBytes != null && AdditionalBytes.Length == 0) ||
                 (AdditionalBytes == null && chunkOther.AdditionalBytes != null && chunkOther.AdditionalBytes.Length == 0) ||
                 (chunkOther.AdditionalBytes != null && AdditionalBytes != null && chunkOther.AdditionalBytes.Length == AdditionalBytes.Length))
            )
            {
                if (chunkOther.AdditionalBytes != null && AdditionalBytes != null)
                {
                    for (var i = 0; i < chunkOther.AdditionalBytes.Length; i++)
                    {
                        if (!chunkOther.AdditionalBytes[i].Equals(AdditionalBytes[i]))
                        {
                            return false;
                        }
                    }
                }

                for (var i = 0; i < chunkOther.PayloadBytes.Length; i++)
                {
                    if (!chunkOther.PayloadBytes[i].Equals(PayloadBytes[i]))
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }
    }
}
