/*
 * Serializes a frame (24-byte id, format code, optional extra bytes, payload) into a
 * caller-supplied byte buffer, reads it back, and compares two frames by content. WriteTo writes a
 * size header and then the fields in a fixed order, prefixing each variable part with a 4-byte
 * length. ReadFrom consumes the same layout in the same order and checks each declared length
 * against the bytes left in the buffer. SerializedSize gives the byte count WriteTo needs from
 * startOffset, so a caller can size the buffer before writing.
 */
using System;
using System.IO;
using LongTermArchiveService.Archive;

namespace ArchiveCatalog
{
	internal class ArchiveFrame
	{
		public LongTermArchiveService.Archive.RealTimeFrameProviding.FrameId Id;

		public FrameEncodingFormats Format;

		public byte[] ExtraData;

		public byte[] Payload;

		public void WriteTo(byte[] buffer, int startOffset)
		{
			int offset = startOffset;
			// The header carries the total size, but ReadFrom discards it and relies on the
			// per-field lengths instead.
			SerializationSizes.WriteHeader(buffer, ref offset, SerializedSize());
			Buffer.BlockCopy(Id.ToByteArray(), 0, buffer, offset, 24);
			offset += 24;
			Buffer.BlockCopy(BitConverter.GetBytes((int)Format), 0, buffer, offset, 4);
			offset += 4;
			// Null ExtraData is written as length 0, which ReadFrom turns back into null.
			Buffer.BlockCopy(BitConverter.GetBytes((ExtraData != null) ? ExtraData.Length : 0), 0, buffer, offset, 4);
			offset += 4;
			if (ExtraData != null)
			{
				Buffer.BlockCopy(ExtraData, 0, buffer, offset, ExtraData.Length);
				offset += ExtraData.Length;
			}
			// Payload has no null check here, so it must be set before writing.
			Buffer.BlockCopy(BitConverter.GetBytes(Payload.Length), 0, buffer, offset, 4);
			offset += 4;
			Buffer.BlockCopy(Payload, 0, buffer, offset, Payload.Length);
		}

		public void ReadFrom(byte[] buffer, int startOffset)
		{
			int offset = startOffset;
			SerializationSizes.ReadHeader(buffer, ref offset, out var _);
			Id.FromByteArray(buffer, offset);
			offset += 24;
			Format = (FrameEncodingFormats)BitConverter.ToInt32(buffer, offset);
			offset += 4;
			int extraLength = BitConverter.ToInt32(buffer, offset);
			offset += 4;
			// A zero or negative extra length yields null ExtraData, and no bytes are skipped.
			if (extraLength > 0)
			{
				if (extraLength > buffer.Length - offset)
				{
					throw new InvalidDataException("Frame extra data length exceeds the available data.");
				}
				ExtraData = new byte[extraLength];
				Buffer.BlockCopy(buffer, offset, ExtraData, 0, extraLength);
				offset += extraLength;
			}
			else
			{
				ExtraData = null;
			}
			int payloadLength = BitConverter.ToInt32(buffer, offset);
			offset += 4;
			if (payloadLength < 0 || payloadLength > buffer.Length - offset)
			{
				throw new InvalidDataException("Frame payload length exceeds the available data.");
			}
			Payload = new byte[payloadLength];
			Buffer.BlockCopy(buffer, offset, Payload, 0, payloadLength);
		}

		public int SerializedSize()
		{
			// Example: with null ExtraData and a 10-byte payload this is HeaderSize() + 24 + 4 + 4
			// + 0 + 4 + 10, i.e. HeaderSize() + 46.
			return SerializationSizes.HeaderSize() + 24 + 4 + 4 + ((ExtraData != null) ? ExtraData.Length : 0) + 4 + Payload.Length;
		}

		public bool ContentEquals(object obj)
		{
			if (!(obj is ArchiveFrame))
			{
				return false;
			}
			ArchiveFrame other = (ArchiveFrame)obj;
			bool flag = other.Format.Equals(Format) && other.Id.Equals(Id) && other.Payload.Length == Payload.Length;
			// Null and empty ExtraData count as equal, which matches how both serialize.
			flag = flag && ((other.ExtraData == null && ExtraData == null) || (other.ExtraData == null && ExtraData.Length == 0) || (ExtraData == null && other.ExtraData.Length == 0) || (other.ExtraData != null && ExtraData != null && other.ExtraData.Length == ExtraData.Length));
			if (flag)
			{
				if (other.ExtraData != null && ExtraData != null)
				{
					for (int i = 0; i < other.ExtraData.Length; i++)
					{
						if (!other.ExtraData[i].Equals(ExtraData[i]))
						{
							return false;
						}
					}
				}
				for (int j = 0; j < other.Payload.Length; j++)
				{
					if (!other.Payload[j].Equals(Payload[j]))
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
