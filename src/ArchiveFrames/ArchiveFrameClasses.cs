/*
 * Defines an archive frame that carries a descriptor, optional extra bytes and a reference-counted
 * payload, and converts it to and from a flat byte layout. WriteTo and Deserialize walk the same
 * order: a FrameSerializer size prefix, a 24-byte frame id, a 4-byte format, a 4-byte extra length
 * with the extra bytes, a 4-byte payload length with the payload, then a 4-byte broadcast slot.
 * GetSerializedSize must count exactly these pieces so a buffer can be sized first.
 * HandleCollection compares and shrinks a signed handle array, SortedSampleList buckets files by
 * shot-interval standard deviation, and two structs convert date ranges to binary form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace ArchiveFrames
{
    public class ArchiveFrame : IReferenceable, IDisposable
    {
        public ArchiveNode Metadata;
        public readonly FrameDescriptor FrameInfo;
        public readonly FramePayload Payload;
        public readonly byte[] ExtraData;
        /// <summary>
        /// True only for a positive index; frames built by Deserialize carry -1 and so report
        /// false.
        /// </summary>
        public bool HasFrameIndex()
        {
            return this.FrameInfo.FrameIndex > 0;
        }
        public static ArchiveFrame Create(ArchiveNode metadata, FrameDescriptor frameInfo, byte[] extraData, FramePayload payload)
        {
            return new ArchiveFrame(metadata, frameInfo, extraData, payload);
        }

        public static ArchiveFrame CreateFromBytes(ArchiveNode metadata, FrameDescriptor frameInfo, byte[] extraData, byte[] payload)
        {
            return new ArchiveFrame(metadata, frameInfo, extraData, FramePayloadFactory.FromByteArray(payload));
        }

        /// <summary>
        /// Every construction path ends here, so each frame, each referenced copy included, takes
        /// its own payload reference through AddRef and gives it back in Dispose; a null payload is
        /// rejected before any field is set.
        /// </summary>
        private ArchiveFrame(
            ArchiveNode metadata,
            FrameDescriptor frameInfo,
            byte[] extraData,
            FramePayload payload)
        {
            if(payload == null)
            {
                throw new ArgumentNullException("payload");
            }
            this.Metadata = metadata;
            this.FrameInfo = frameInfo;
            this.ExtraData = extraData;
            this.Payload = payload.AddRef();
        }

        public ArchiveFrame CloneFrame()
        {
            return (ArchiveFrame)this.CreateReferencedCopy();
        }
        /// <summary>
        /// The copy shares the descriptor, the metadata and the same ExtraData array and only adds
        /// another payload reference, so disposing one copy leaves the payload alive for the
        /// others.
        /// </summary>
        public IReferenceable CreateReferencedCopy()
        {
            return ArchiveFrame.Create(this.Metadata, this.FrameInfo, this.ExtraData, this.Payload);
        }
        /// <summary>
        /// Rebuilds a frame from the WriteTo layout with no metadata, a DateTime.MinValue time and
        /// frame index -1; the broadcast flag stays null when the size prefix shows no bytes after
        /// the payload. A buffer too short for a BitConverter read throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static ArchiveFrame Deserialize(byte[] data)
        {
            FrameEncodingFormats format;
            var frameId = default(FrameId);
            byte[] extraData;
            var index = 0;
            int totalSize;
            FrameSerializer.DeserializeInt(data, ref index, out totalSize);
            frameId.FromByteArray(data, index);
            // The frame id always takes a fixed 24 bytes, matching WriteTo.
            index += 24;
            format = (FrameEncodingFormats)BitConverter.ToInt32(data, index);
            index += 4;
            var extraLength = BitConverter.ToInt32(data, index);
            index += 4;
            // Zero or a negative length both mean no extra data and leave extraData null, so a
            // frame written with an empty array reads back with null.
            if (extraLength > 0)
            {
                if (extraLength > data.Length - index)
                {
                    throw new ArgumentException("Extra data length exceeds the frame buffer.", nameof(data));
                }
                extraData = new byte[extraLength];
                Buffer.BlockCopy(data, index, extraData, 0, extraLength);
                index += extraLength;
            }
            else
            {
                extraData = null;
            }
            var payloadLength = BitConverter.ToInt32(data, index);
            index += 4;
            // Each length is checked against the bytes left after index, so a corrupt length fails
            // with ArgumentException instead of causing an oversized allocation.
            if (payloadLength < 0 || payloadLength > data.Length - index)
            {
                throw new ArgumentException("Payload length exceeds the frame buffer.", nameof(data));
            }
            var payloadBytes = new byte[payloadLength];
            Buffer.BlockCopy(data, index, payloadBytes, 0, payloadLength);
            index += payloadLength;
            bool? isBroadcast = null;
            // For a buffer from WriteTo the prefix is GetSerializedSize, which includes the
            // trailing four-byte slot, so it exceeds the index reached after the payload and the
            // flag is read; only the first byte is examined, and the index skips all four.
            if (totalSize > index)
            {
                isBroadcast = BitConverter.ToBoolean(data, index);
                index += 4;
            }
            var frameInfo = new FrameDescriptor(DateTime.MinValue, frameId, -1, format, isBroadcast);
            var payload = FramePayloadFactory.FromByteArray(payloadBytes);
            return new ArchiveFrame(default(ArchiveNode), frameInfo, extraData, payload);
        }
        /// <summary>
        /// The buffer must hold at least GetSerializedSize bytes from index; nothing is returned,
        /// and the position after the frame is index plus GetSerializedSize.
        /// </summary>
        public void WriteTo(
            byte[] intoThis,
            int index)
        {
            var localIndex = index;
            FrameSerializer.SerializeInt(intoThis, ref localIndex, this.GetSerializedSize());
            Buffer.BlockCopy(
                this.FrameInfo.FrameId.ToByteArray(), 0, intoThis, localIndex, 24);
            localIndex += 24;
            Buffer.BlockCopy(
                BitConverter.GetBytes((int)this.FrameInfo.FrameFormat), 0, intoThis, localIndex, 4);
            localIndex += 4;
            // A null ExtraData is written as length 0 with no bytes following.
            Buffer.BlockCopy(
this.ExtraData == null ? BitConverter.GetBytes(0) : BitConverter.GetBytes(this.ExtraData.Length), 0, intoThis, localIndex, 4);
            localIndex += 4;
            if (this.ExtraData != null)
            {
                Buffer.BlockCopy(
this.ExtraData, 0, intoThis, localIndex, this.ExtraData.Length);
                localIndex += this.ExtraData.Length;
            }
            Buffer.BlockCopy(
BitConverter.GetBytes(this.Payload.GetLength()), 0, intoThis, localIndex, 4);
            localIndex += 4;
            // Only the payload's live window, GetLength bytes from GetOffset, is copied, not the
            // whole underlying buffer.
            Buffer.BlockCopy(this.Payload.GetBuffer(), this.Payload.GetOffset(), intoThis, localIndex, this.Payload.GetLength());
            localIndex += this.Payload.GetLength();
            // One byte, 1 or 0, goes into the four-byte broadcast slot; the other three bytes keep
            // whatever the buffer held, and Deserialize reads only this first byte.
            intoThis[localIndex] = Convert.ToByte(this.FrameInfo.IsBroadcast() ? 1 : 0);
            localIndex += 4;
        }
        public int GetSerializedSize()
        {
            int extraDataLength = this.ExtraData?.Length ?? 0;
            // Example: 3 extra bytes and a 10-byte payload give the int prefix size plus
            // 24+4+4+3+4+10+4, which is the prefix plus 53.
            return FrameSerializer.GetIntSerializedSize() + 24 + 4 + 4 + extraDataLength + 4 + this.Payload.GetLength() + 4;
        }
        /// <summary>
        /// Releases this frame's payload reference; ExtraData and Metadata are left untouched.
        /// </summary>
        public void Dispose()
        {
            this.Payload.Dispose();
        }
    }

    /// <summary>
    /// Removal replaces the handle array instead of editing it, so an array obtained earlier from
    /// GetHandles keeps its old contents.
    /// </summary>
    internal class HandleCollection
    {
        private IntPtr[] _handles;
        public readonly ArchiveProfile Signature;

        public IntPtr[] GetHandles()
        {
            return this._handles;
        }

        private void SetHandles(IntPtr[] handles)
        {
            this._handles = handles;
        }

        public HandleCollection(ArchiveProfile signature, IntPtr[] handles)
        {
            this.Signature = signature;
            this.SetHandles(handles);
        }

        /// <summary>
        /// The size is an int prefix, the signature, a 4-byte handle count, and the serialized size
        /// NativeHandle reports for each handle.
        /// </summary>
        public int GetSerializedSize()
        {
            return
                FrameSerializer.GetIntSerializedSize() +
                this.Signature.GetSerializedSize() +
                4 +
                this.GetHandles().Sum(handle => NativeHandle.FromPointer(handle).GetSerializedSize());
        }
        /// <summary>
        /// Equality needs a HandleCollection with an equal signature and handles that are equal
        /// pairwise in the same order, so the same handles in a different order compare unequal.
        /// </summary>
        public bool IsEqualTo(
            object obj)
        {
            if (!(obj is HandleCollection))
            {
                return false;
            }

            var other = (HandleCollection)obj;
            if (!this.Signature.IsEqualTo(other.Signature))
            {
                return false;
            }

            if (this.GetHandles().Length != other.GetHandles().Length)
            {
                return false;
            }

            for (var i = 0; i < this.GetHandles().Length; i++)
            {
                var item = NativeHandle.FromPointer(this.GetHandles()[i]);
                var item2 = NativeHandle.FromPointer(other.GetHandles()[i]);
                if (!item.IsEqualTo(item2))
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Example: removing index 1 from four handles copies element 0, then elements 2 and 3 into
        /// positions 1 and 2 of a new three-element array; an index outside the array throws before
        /// anything changes.
        /// </summary>
        public void RemoveDataAtIndex(
            int index)
        {
            if (index < 0 ||
                index >= this.GetHandles().Length)
            {
                throw new IndexOutOfRangeException("ArchiveIndex");
            }

            var newHandles = new IntPtr[this.GetHandles().Length - 1];
            if (index > 0)
            {
                Array.Copy(this.GetHandles(), 0, newHandles, 0, index);
            }

            if (index < this.GetHandles().Length - 1)
            {
                Array.Copy(
                    this.GetHandles(),
                    index + 1,
                    newHandles,
                    index,
                    this.GetHandles().Length - index - 1);
            }

            this.SetHandles(newHandles);
        }
    }

    /// <summary>
    /// The split points are copied and sorted ascending, so the caller's list is unchanged and
    /// input order does not matter; duplicates are kept.
    /// </summary>
    internal class SortedSampleList
    {
        readonly List<double> _splits;

        public SortedSampleList(List<double> percentiles)
        {
            this._splits = new List<double>(percentiles);
            this._splits.Sort();
        }

        public int GetBucketCount()
        {
            return this._splits.Count + 1;
        }

        /// <summary>
        /// Returns the index of the first split at or above the value, inclusive; values above
        /// every split, and values ArchiveChannel.IsNaN flags, go to the last bucket, index Count.
        /// Example with splits 0.5 and 2.0: 0.5 gives 0, 1.0 gives 1, 3.0 or NaN gives 2. With no
        /// splits every file lands in bucket 0.
        /// </summary>
        public int FindBucket(
            ArchiveFile archiveData)
        {
            var retVal = this._splits.Count;
            var val = archiveData.FileHeader.ShotIntervalInfo.StandardDeviation;
            if(ArchiveChannel.IsNaN(val))
            {
                return retVal;
            }
            for(var i = 0; i < this._splits.Count; i++)
            {
                if(val <= this._splits[i])
                {
                    return i;
                }
            }

            return retVal;
        }
    }

    internal static class MemoryCollector
    {
        /// <summary>
        /// Forces an immediate collection of generation 2 and all younger generations.
        /// </summary>
        public static void CollectGarbage()
        {
            System.GC.Collect(2, GCCollectionMode.Forced);
        }
    }

    internal struct DateRange
    {
        public readonly DateTime Start;
        public readonly DateTime End;

        public DateRange(DateTime startTime, DateTime endTime)
        {
            this.Start = startTime;
            this.End = endTime;
        }
        /// <summary>
        /// A fixed 16 bytes, the size of two eight-byte DateTime values, whatever the contents.
        /// </summary>
        public int GetSize()
        {
            return 16;
        }
        /// <summary>
        /// Both ends must be equal; any object that is not a DateRange, a boxed BinaryDateRange
        /// included, gives false.
        /// </summary>
        public bool IsSameRange(
            object obj)
        {
            if (!(obj is DateRange))
            {
                return false;
            }
            var other = (DateRange)obj;
            return this.End.Equals(other.End) && this.Start.Equals(other.Start);
        }
    }
    /// <summary>
    /// Each end is stored as DateTime.ToBinary output, which keeps the DateTime Kind, so FromBinary
    /// restores the same value and kind.
    /// </summary>
    internal struct BinaryDateRange
    {
        public long StartBinary;
        public long EndBinary;

        public BinaryDateRange(long startBinary, long endBinary)
        {
            StartBinary = startBinary;
            EndBinary = endBinary;
        }

        public static DateRange ToDateRange(BinaryDateRange range)
        {
            return new DateRange(DateTime.FromBinary(range.StartBinary), DateTime.FromBinary(range.EndBinary));
        }

        public static BinaryDateRange FromDateRange(DateRange range)
        {
            return new BinaryDateRange(range.Start.ToBinary(), range.End.ToBinary());
        }

        /// <summary>
        /// Both array conversions keep order and length; a null array throws when its Length is
        /// read.
        /// </summary>
        public static DateRange[] ToDateRanges(BinaryDateRange[] ranges)
        {
            var retVal = new DateRange[ranges.Length];
            for (var i = 0; i < ranges.Length; i++)
            {
                retVal[i] = ToDateRange(ranges[i]);
            }
            return retVal;
        }

        public static BinaryDateRange[] FromDateRanges(DateRange[] ranges)
        {
            var retVal = new BinaryDateRange[ranges.Length];
            for (var i = 0; i < ranges.Length; i++)
            {
                retVal[i] = FromDateRange(ranges[i]);
            }
            return retVal;
        }
    }
}
