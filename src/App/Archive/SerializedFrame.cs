/*
 * Represents a frame made of a source, a descriptor, optional aux bytes and a payload buffer, and
 * converts it to and from a flat byte record. The constructor keeps the result of
 * payload.CreateReferencedCopy instead of the caller's buffer, so each frame owns its own payload
 * reference and Dispose releases only that reference. Clone and CreateReferencedCopy build new
 * frames through the same constructor. Serialize writes a size header, a 24-byte frame id, the
 * format, the length-prefixed aux bytes, the length-prefixed payload and a 4-byte flag slot, and
 * Deserialize reads those fields back in the same order.
 */
using System;
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace App.Archive
{
    public class SerializedFrame : ReferenceCopyableBase, IDisposable
    {
        public FrameSource Source;
        public readonly FrameDescriptor Descriptor;
        public readonly PayloadBuffer Payload;
        public readonly byte[] AuxData;

        public bool HasDescriptor => Descriptor.DataSize > 0;

        public static SerializedFrame Create(FrameSource source, FrameDescriptor descriptor, byte[] auxData, PayloadBuffer payload)
        {
            return new SerializedFrame(source, descriptor, auxData, payload);
        }

        public static SerializedFrame CreateFromRawPayload(
            FrameSource source,
            FrameDescriptor descriptor,
            byte[] auxData,
            byte[] payload)
        {
            // This temporary buffer exists only to feed the constructor; the finally block
            // disposes it whether construction succeeds or throws, because the frame keeps its own
            // referenced copy.
            var buffer = PayloadFactory.FromByteArray(payload);
            try
            {
                return new SerializedFrame(source, descriptor, auxData, buffer);
            }
            finally
            {
                buffer.Dispose();
            }
        }

        private SerializedFrame(FrameSource source, FrameDescriptor descriptor, byte[] auxData, PayloadBuffer payload)
        {
            if (payload == null)
            {
                throw new System.ArgumentNullException(nameof(payload));
            }

            this.Source = source;
            this.Descriptor = descriptor;
            this.AuxData = auxData;
            // The caller still owns the payload passed in and must dispose its own reference; this
            // frame's Dispose releases only the copy stored here.
            this.Payload = payload.CreateReferencedCopy();
        }

        public SerializedFrame Clone()
        {
            // The cast holds because CreateReferencedCopy builds the copy through Create, which
            // returns a SerializedFrame.
            return (SerializedFrame)this.CreateReferencedCopy();
        }

        public ReferenceCopyableBase CreateReferencedCopy()
        {
            return Create(Source, Descriptor, AuxData, Payload);
        }

        static public SerializedFrame Deserialize(byte[] bytes)
        {
            FrameEncodingFormats format;
            FrameId cfp;

            cfp = new FrameId();
            byte[] metalog;

            int offset = 0, origLength;
            // The header holds the record's total length, which is used after the payload to tell
            // whether the trailing flag field is present.
            HeaderCodec.ReadInt32(bytes, ref offset, out origLength);
            cfp.FromByteArray(bytes, offset);
            offset += 24;

            format = (FrameEncodingFormats)BitConverter.ToInt32(bytes, offset);
            offset += 4;

            int metalog_length = BitConverter.ToInt32(bytes, offset);
            offset += 4;
            // A length of zero or less gives null AuxData, so an empty aux array written by
            // Serialize comes back as null.
            if (metalog_length > 0)
            {
                if (metalog_length > bytes.Length - offset)
                {
                    throw new ArgumentException("Metadata length exceeds the available data.", nameof(bytes));
                }

                metalog = new byte[metalog_length];
                Buffer.BlockCopy(bytes,
                    offset,
                    metalog,
                    0,
                    metalog_length);
                offset += metalog_length;
            }
            else
            {
                metalog = null;
            }

            int payload_length = BitConverter.ToInt32(bytes, offset);
            offset += 4;
            if (payload_length < 0 || payload_length > bytes.Length - offset)
            {
                throw new ArgumentException("Payload length exceeds the available data.", nameof(bytes));
            }

            byte[] temp = new byte[payload_length];
            Buffer.BlockCopy(bytes,
                offset,
                temp,
                0,
                payload_length);
            offset += payload_length;

            bool? isFantomFrame = null;
            // For a record written by Serialize, origLength covers the trailing 4-byte slot, so
            // the flag is read from its first byte; if the record ends right after the payload,
            // IsFantomFrame stays null.
            if (origLength > offset)
            {
                isFantomFrame = BitConverter.ToBoolean(bytes, offset);
                offset += 4;
            }

            // The record carries no timestamp or source, so the descriptor gets DateTime.MinValue
            // and the frame gets a default FrameSource.
            var header = new FrameDescriptor(DateTime.MinValue, cfp, -1, format, isFantomFrame);
            var payload = PayloadFactory.FromByteArray(temp);
            try
            {
                return new SerializedFrame(default(FrameSource), header, metalog, payload);
            }
            finally
            {
                payload.Dispose();
            }
        }

        public void Serialize(byte[] results, int offset)
        {
            int myOff = offset;
            // The total size is written first so that Deserialize can detect the trailing flag;
            // results must have at least GetSerializedSize() bytes free from offset.
            HeaderCodec.WriteInt32(results, ref myOff, GetSerializedSize());
            Buffer.BlockCopy(this.Descriptor.cfp.ToByteArray(), 0, results, myOff, 24);
            myOff += 24;

            Buffer.BlockCopy(BitConverter.GetBytes((int)Descriptor.format),
                0,
                results,
                myOff,
                4);
            myOff += 4;

            Buffer.BlockCopy(BitConverter.GetBytes(AuxData == null ? 0 : AuxData.Length),
                0,
                results,
                myOff,
                4);
            myOff += 4;
            if (AuxData != null)
            {
                Buffer.BlockCopy(AuxData,
                    0,
                    results,
                    myOff,
                    AuxData.Length);

                myOff += AuxData.Length;
            }


            Buffer.BlockCopy(BitConverter.GetBytes(Payload.Size()),
                0,
                results,
                myOff,
                4);
            myOff += 4;

            // Copies only the used range of the payload's backing array, starting at Start and
            // running for Size() bytes.
            Buffer.BlockCopy(Payload.Buffer, Payload.Start,
                results, myOff, Payload.Size());

            myOff += Payload.Size();

            // Only the first of the four flag bytes is written, and the other three bytes of the
            // slot keep whatever results held; Deserialize reads only that first byte.
            results[myOff] = Convert.ToByte(Descriptor.IsFantomFrame);
            myOff += 4;
        }

        public int GetSerializedSize()
        {
            int payloadSize = AuxData?.Length ?? 0;

            // For example, 10 aux bytes and a 100-byte payload give SizeOfSignature + 24 + 4 + 4 +
            // 10 + 4 + 100 + 4, which is SizeOfSignature + 150.
            return HeaderCodec.SizeOfSignature +
                24 +
                4 +
                4 + payloadSize +
                4 + Payload.Size() +
                4;
        }

        public void Dispose()
        {
            Payload.Dispose();
        }
    }
}
