/*
 * A window of length bytes, starting at startIndex, over another IReferencedBytes. The constructor
 * checks the bounds and takes its own reference to the parent, so the window stays usable after
 * the parent is disposed. Offset and the indexer convert positions to the parent's positions by
 * adding startIndex.
 */
using System;

namespace LongTermArchiveService.Archive.ReusableStorages
{
    public class SubReferencedBytes : IReferencedBytes
    {
        private readonly int _startIndex;
        private readonly int _length;
        private readonly IReferencedBytes _referencedBytes;

        public byte this[int relativeIndex]
        {
            // Indices are not checked against _length. Only the parent's own handling limits them.
            get { return _referencedBytes[_startIndex + relativeIndex]; }
            set { _referencedBytes[_startIndex + relativeIndex] = value; }
        }

        public static IReferencedBytes CreateSubReferencedBytes(IReferencedBytes referencedBytes, int startIndex,
            int length)
        {
            return new SubReferencedBytes(referencedBytes, startIndex, length);
        }


        private SubReferencedBytes(IReferencedBytes referencedBytes, int startIndex, int length)
        {
            if (referencedBytes == null) throw new ArgumentNullException("referencedBytes");
            // startIndex may equal Length, which gives an empty window. With a parent of Length
            // 10, start 8 and length 3 throws, because 8 + 3 exceeds 10.
            if (startIndex < 0 || startIndex > referencedBytes.Length) throw new ArgumentOutOfRangeException("startIndex");
            if (length < 0 || startIndex + length > referencedBytes.Length)
                throw new ArgumentOutOfRangeException("length");

            _startIndex = startIndex;
            _length = length;

            // This new parent reference is what Dispose releases.
            _referencedBytes = (IReferencedBytes)referencedBytes.CreateReferencedCopy();
        }


        public void Dispose()
        {
            _referencedBytes.Dispose();
        }

        public IReferencedData CreateReferencedCopy()
        {
            // Builds the copy over the stored parent, not over this instance, so copying does not
            // add another layer of nesting.
            return CreateSubReferencedBytes(_referencedBytes, _startIndex, _length);
        }

        public int Offset
        {
            get { return _referencedBytes.Offset + _startIndex; }
        }

        public int Length
        {
            get { return _length; }
        }

        public IReferencedBytes CreateReferencedBytesCopy()
        {
            return CreateSubReferencedBytes(_referencedBytes, _startIndex, _length);
        }

        public IReferencedBytes CreateSubReferencedBytes(int startIndex, int length)
        {
            // This nests over this instance, so offsets add up. For example, a parent at Offset 0,
            // this window at start 4 and a sub-window at start 2 give Offset 6, with bounds
            // checked against this window's length.
            return CreateSubReferencedBytes(this, startIndex, length);
        }

        public byte[] Buffer
        {
            get { return _referencedBytes.Buffer; }
        }
    }
}
