/*
 * A media chunk bundles a description, a FrameInfo, optional additional bytes and a
 * reference-counted payload, and converts itself to and from a flat byte record. ToBytes writes a
 * 7-byte VersionUtils header, a 24-byte frame id, a 4-byte format, a 4-byte additional-data length
 * and those bytes, a 4-byte payload length and the payload, and a 4-byte B-frame slot. FromBytes
 * reads the same layout back. TotalBytesLength gives the buffer space that ToBytes needs. Copies
 * share the payload through a new reference, and Dispose releases only this chunk's reference.
 */
using System;
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace LongTermArchiveService.Archive.NewArchive
{
    public class MediaChunk : IReferencedData
    {
        public MediaDescription Description;

        /// <summary>
        /// This is a class instance, so copies made by CreateReferencedCopy share it. Changing
        /// PayloadTimeUtc on one chunk changes it on its copies too.
        /// </summary>
        public readonly FrameInfo FrameInfo;

        /// <summary>
        /// Each chunk holds its own payload reference, obtained in the constructor, and releases it
        /// in Dispose.
        /// </summary>
        public readonly IReferencedBytes Payload;

        public readonly byte[] AdditionalData;


        public bool IsDependent => FrameInfo.DependenciesCount > 0;

        public static MediaChunk CreateReferencedMediaChunk(MediaDescription description,
            FrameInfo frameInfo, byte[] additionalData, IReferencedBytes payload)
        {
            return new MediaChunk(description, frameInfo, additionalData, payload);
        }

        /// <summary>
        /// The array is wrapped through AsReferencedBytes before it goes to the common constructor.
        /// </summary>
        public static MediaChunk CreateReferencedMediaChunk(MediaDescription description,
            FrameInfo frameInfo, byte[] additionalData, byte[] payload)
        {
            return new MediaChunk(description, frameInfo, additionalData, payload.AsReferencedBytes());
        }

        private MediaChunk(MediaDescription description,
                           FrameInfo frameInfo, byte[] additionalData, IReferencedBytes payload)
        {
            if(payload==null) throw new ArgumentNullException("payload");
      
            Description = description;
            FrameInfo = frameInfo;
            AdditionalData = additionalData;
            // The chunk keeps a new reference from CreateReferencedBytesCopy, not the argument
            // itself. The caller still holds the reference it passed in and is responsible for it.
            Payload = payload.CreateReferencedBytesCopy();
        }


        public MediaChunk CreateCopy()
        {
            // The cast holds because CreateReferencedCopy always builds a MediaChunk.
            return (MediaChunk)CreateReferencedCopy();
        }

        public IReferencedData CreateReferencedCopy()
        {
            // The new chunk shares the Description value, the FrameInfo object and the
            // AdditionalData array. Only its payload reference is new.
            return CreateReferencedMediaChunk(Description, FrameInfo, AdditionalData, Payload);
        }

        /// <summary>
        /// Reads the record at the start of buffer. The description, time and dependency count are
        /// not in the layout, so they come back as default, DateTime.MinValue and -1.
        /// </summary>
        public static MediaChunk FromBytes(byte[] buffer)
        {	        
			FrameEncodingFormats frameEncodingFormats;

            FrameId frameId = new FrameId();
            var bytesOffset = 0;
            // totalLength is the length of the whole record, header included, as written by
            // ToBytes. The version that is returned is not examined.
            VersionUtils.ReadVersion(buffer, ref bytesOffset, out var totalLength);

            frameId.FromByteArray(buffer, bytesOffset);
            bytesOffset += 24;

            frameEncodingFormats = (FrameEncodingFormats)BitConverter.ToInt32(buffer, bytesOffset);
            bytesOffset += 4;

            int additionalDataLength = BitConverter.ToInt32(buffer, bytesOffset);
            bytesOffset += 4;

            byte[] additionalData;
            // A length of 0 reads back as null. ToBytes writes 0 both for null and for an empty
            // array, so both read back as null.
            if (additionalDataLength > 0)
            {
                additionalData = new byte[additionalDataLength];
                Buffer.BlockCopy(buffer, bytesOffset, additionalData, 0, additionalDataLength);
                bytesOffset += additionalDataLength;
            }
            else
            {
                additionalData = null;
            }

            int payloadDataLength = BitConverter.ToInt32(buffer, bytesOffset);
            bytesOffset += 4;

            byte[] payloadData = new byte[payloadDataLength];
            Buffer.BlockCopy(buffer, bytesOffset, payloadData, 0, payloadDataLength);
            bytesOffset += payloadDataLength;

            bool? isSourceStreamHasBFrames = null;
            // A record whose length ends right after the payload has no B-frame slot, so the flag
            // stays unknown (null). For example, totalLength 143 with bytesOffset 143 gives diff
            // 0.
            var diff = totalLength - bytesOffset;

            if (diff > 0)
            {
                // Only the first byte of the 4-byte slot is read, then the whole slot is skipped.
                isSourceStreamHasBFrames = BitConverter.ToBoolean(buffer, bytesOffset);
                bytesOffset += 4;
            }


            var frameInfo = new FrameInfo(DateTime.MinValue, frameId, -1,
                frameEncodingFormats, isSourceStreamHasBFrames);

            var medChunk = MediaChunk.CreateReferencedMediaChunk(new MediaDescription(),
                frameInfo, additionalData, payloadData.AsReferencedBytes());
      
       

            return medChunk;
        }

        /// <summary>
        /// The caller must supply at least TotalBytesLength bytes of space starting at offset. On
        /// return, bytesOffset has moved exactly that far.
        /// </summary>
        public void ToBytes(byte[] buffer, int offset)
        {
            int bytesOffset = offset;

            // The header's length field holds the whole record length, including the 7 header
            // bytes. FromBytes compares it with its read position.
            VersionUtils.WriteVersion(buffer, ref bytesOffset, TotalBytesLength);

            Buffer.BlockCopy(FrameInfo.FrameId.ToByteArray(), 0, buffer, bytesOffset, 24);
            bytesOffset += 24;

            Buffer.BlockCopy(BitConverter.GetBytes((int)FrameInfo.FrameEncodingFormats), 0, buffer, bytesOffset, 4);
            bytesOffset += 4;
            
            Buffer.BlockCopy(BitConverter.GetBytes(AdditionalData == null ? 0 : AdditionalData.Length), 0, buffer, bytesOffset, 4);
            bytesOffset += 4;
            
            if (AdditionalData != null)
            {
                Buffer.BlockCopy(AdditionalData, 0, buffer, bytesOffset, AdditionalData.Length);
                bytesOffset += AdditionalData.Length;
            }

            Buffer.BlockCopy(BitConverter.GetBytes(Payload.Length), 0, buffer, bytesOffset, 4);
            bytesOffset += 4;
            
            Buffer.BlockCopy(Payload.Buffer, Payload.Offset, buffer, bytesOffset, Payload.Length);
            bytesOffset += Payload.Length;
            
            // Writes 1 or 0 into the first byte of the 4-byte slot. The other three bytes keep
            // whatever the buffer already held.
            buffer[bytesOffset] = Convert.ToByte(FrameInfo.IsSourceStreamHasBFrames);
        
            bytesOffset += 4; 
        }


        /// <summary>
        /// For example, no additional data and a 100-byte payload give 7 + 24 + 4 + 4 + 0 + 4 + 100
        /// + 4 = 147 bytes.
        /// </summary>
        public int TotalBytesLength
        {
            get
            {
                int additionalDataLength = AdditionalData != null ? AdditionalData.Length : 0;
                return VersionUtils.VersionInfoLength +
                       24 /*frame id*/ + 
                       4 /*frame encoding format (BitConverter.GetBytes(formats).Length)*/ +
                       4 /*additionalDataLength*/ + 
                       additionalDataLength +
                       4 /*Payload.GetLength() */+
                       Payload.Length + 
                       4 /*IsSourceStreamHasBFrames*/;
            }
        }

        /// <summary>
        /// Releases only this chunk's payload reference. Copies keep their own references.
        /// </summary>
        public void Dispose()
        {
            Payload.Dispose();
        }
    }
}
