using System;

namespace App.Archive
{
    class MediaChunkWriter
    {
        public static PayloadBuffer WriteChunk(H9fnDXLGsZUZF67CLOo chunk, long filePosition, long chunkId, OmNGJeEUd4leAK232gG bytesMemoryManager)
        {
            SerializedFrame frame = chunk.qYbL32jNiO;
            FrameDescriptor descriptor = frame.Descriptor;
            var timerHelper = new RptOKYv0DjIqBMCUnDp(1500);
            timerHelper.Start("");
            int frameSize = frame.GetSerializedSize();
            aa8ILH9kiKYMgyu7VNI mediaHeader = new aa8ILH9kiKYMgyu7VNI(filePosition, frameSize, chunkId, descriptor.OhhAmWtii4, descriptor.bDgAIfCvvb, chunk.EueLkQHRrU);
            timerHelper.Stop("new FileMediaChunkHeader");
            timerHelper.Start("");
            // The header's total length has to be set before q009pCiKtq() is read, because the
            // buffer size and the frame offset both depend on it.
            mediaHeader.SetHeaderTotalLength(aa8ILH9kiKYMgyu7VNI.jBA9SaHYPF());
            timerHelper.Stop("SetHeaderTotalLength");

            int bytesLength = mediaHeader.q009pCiKtq() + frameSize;
            
            timerHelper.Start("");
            // The next position is the first byte after this chunk; for example position 1000 with
            // a 64-byte header and a 500-byte frame gives 1564.
            mediaHeader.SetNextFilePosition(filePosition + bytesLength);
            timerHelper.Stop("SetNextFilePosition");

            timerHelper.Start("");
            PayloadBuffer bytes = bytesMemoryManager.gsAspL16sm(bytesLength);
            timerHelper.Stop("bytesMemoryManager.CreateReferencedBytes in bytes = " + bytesLength + "");

            timerHelper.Start("");
            mediaHeader.Npg95spO1k(bytes.tbVso7xS6U(), bytes.PaZsuFUH3J());
            timerHelper.Stop("mediaHeader.ToBytes, mediaHeadeLength");

            timerHelper.Start("");
            // The frame is written just after the header, at the buffer's own offset plus the
            // header length.
            frame.Serialize(bytes.tbVso7xS6U(), bytes.PaZsuFUH3J() + mediaHeader.q009pCiKtq());
            timerHelper.Stop("Buffer.BlockCopy in bytes = " + bytesLength + "");

            return bytes;
        }
    }
}
