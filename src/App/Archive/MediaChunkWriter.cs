/*
 * Serializes one media chunk into a single buffer from the memory manager: a FileMediaChunkHeader
 * followed directly by the serialized frame. The header also records where the next chunk starts
 * in the file.
 */
using System;

namespace App.Archive
{
    class MediaChunkWriter
    {
        public static PayloadBuffer WriteChunk(MediaChunkInternal chunk, long filePosition, long chunkId, IBytesMemoryManager bytesMemoryManager)
        {
            SerializedFrame frame = chunk.Chunk;
            FrameDescriptor descriptor = frame.Descriptor;
            var timerHelper = new DelayLog(1500);
            timerHelper.Start("");
            int frameSize = frame.GetSerializedSize();
            FileMediaChunkHeader mediaHeader = new FileMediaChunkHeader(filePosition, frameSize, chunkId, descriptor.PayloadTimeUtc, descriptor.DependenciesCount, chunk.SequenceNumber);
            timerHelper.Stop("new FileMediaChunkHeader");
            timerHelper.Start("");
            // The header's total length has to be set before HeaderTotalLength() is read, because the
            // buffer size and the frame offset both depend on it.
            mediaHeader.SetHeaderTotalLength(FileMediaChunkHeader.ToBytesLength());
            timerHelper.Stop("SetHeaderTotalLength");

            // Example: a 1,000-byte frame at file position 4,096 with a 64-byte header needs 1,064
            // bytes, so the next chunk position becomes 5,160.
            int bytesLength = mediaHeader.HeaderTotalLength() + frameSize;
            
            timerHelper.Start("");
            mediaHeader.SetNextFilePosition(filePosition + bytesLength);
            timerHelper.Stop("SetNextFilePosition");

            timerHelper.Start("");
            PayloadBuffer bytes = bytesMemoryManager.CreateReferencedBytes(bytesLength);
            timerHelper.Stop("bytesMemoryManager.CreateReferencedBytes in bytes = " + bytesLength + "");

            timerHelper.Start("");
            // The header is written at the buffer's Offset() and the frame right after it, at
            // Offset() plus the header length.
            mediaHeader.ToBytes(bytes.Buffer(), bytes.Offset());
            timerHelper.Stop("mediaHeader.ToBytes, mediaHeadeLength");

            timerHelper.Start("");
            frame.Serialize(bytes.Buffer(), bytes.Offset() + mediaHeader.HeaderTotalLength());
            timerHelper.Stop("Buffer.BlockCopy in bytes = " + bytesLength + "");

            return bytes;
        }
    }
}
