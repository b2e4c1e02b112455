/*
 * A reference-counted view over a ReusableArray<byte>, where each ReferencedBytes instance stands
 * for one consumer of the array. CreateReferencedCopy adds a consumer and returns a new instance
 * over the same array. Dispose removes this instance's consumer and clears the field, after which
 * Offset, Length, Buffer and the indexer throw ObjectDisposedException. The extension methods wrap
 * plain arrays and copy or compare the viewed bytes.
 */
using System;

namespace LongTermArchiveService.Archive.ReusableStorages
{
    public class ReferencedBytes : IReferencedBytes
    {

        private ReusableArray<byte> _bytesReusable;


        public int Offset
        {
            get
            {
                if (_bytesReusable == null) throw new ObjectDisposedException("_bytesReusable == null");
                return _bytesReusable.Offset;
            }
        }

        public int Length
        {
            get
            {
                if (_bytesReusable == null) throw new ObjectDisposedException("_bytesReusable == null");
                return _bytesReusable.Length;
            }
        }

        public byte[] Buffer
        {
            get
            {
                if (_bytesReusable == null) throw new ObjectDisposedException("_bytesReusable == null");
                return _bytesReusable.Data;
            }
        }

        /// <summary>
        /// The constructor adds no consumer itself. CreateReferencedCopy adds one before it calls
        /// the constructor.
        /// </summary>
        public ReferencedBytes(ReusableArray<byte> bytesReusable)
        {
            if (bytesReusable == null) throw new ArgumentNullException("bytesReusable");

            _bytesReusable = bytesReusable;
        }

        public byte this[int relativeIndex]
        {
            get
            {
                if (_bytesReusable == null) throw new ObjectDisposedException("_bytesReusable == null");
                // Indices are relative to Offset and are not checked against Length. For example,
                // Offset 16 and index 3 read Buffer[19].
                return Buffer[Offset + relativeIndex];
            }
            set
            {
                if (_bytesReusable == null) throw new ObjectDisposedException("_bytesReusable == null");
                Buffer[Offset + relativeIndex] = value;
            }
        }

        public IReferencedBytes CreateReferencedBytesCopy()
        {
            return (IReferencedBytes)CreateReferencedCopy();
        }

        /// <summary>
        /// The sub-view takes its own reference through CreateReferencedCopy, so this instance can
        /// be disposed first.
        /// </summary>
        public IReferencedBytes CreateSubReferencedBytes(int startIndex, int length)
        {
            return SubReferencedBytes.CreateSubReferencedBytes(this, startIndex, length);
        }

        public void Dispose()
        {
            // A second Dispose does nothing, because the field is already null.
            if (_bytesReusable != null)
            {
                _bytesReusable.DelConsumers(1);
                _bytesReusable = null;
            }
        }

        public byte[] GetBytesCopy()
        {
            return _bytesReusable.GetBytesCopy();
        }

        public void AddConsumers(int cnt)
        {
            _bytesReusable.AddConsumers(cnt);
        }

        /// <summary>
        /// After Dispose this does nothing.
        /// </summary>
        public void DelConsumers(int cnt)
        {
            _bytesReusable?.DelConsumers(cnt);
        }

        public IReferencedData CreateReferencedCopy()
        {
            if(_bytesReusable==null) throw new ObjectDisposedException("_bytesReusable == null");

            _bytesReusable.AddConsumers(1);

            return new ReferencedBytes(_bytesReusable);
        }

        /// <summary>
        /// Returns the underlying array without adding a consumer.
        /// </summary>
        public ReusableArray<byte> AsReusableArray()
        {
            if(_bytesReusable==null) throw new ObjectDisposedException("_bytesReusable == null");
            return _bytesReusable;
        }
    }

    public static class ReferencedBytesExtensions
    {
        public static IReferencedBytes AsReferencedBytes(this byte[] bytes)
        {
            return new ReferencedBytes(new ReusableArray<byte>(bytes));
        }

        public static IReferencedBytes AsReferencedBytes(this byte[] array, int offset, int length)
        {
            return new ReferencedBytes(new ReusableArray<byte>(array, offset, length));
        }

        public static byte[] GetBytesCopy(this IReferencedBytes referencedBytes)
        {
            // Copies only the viewed range, from Offset for Length bytes, not the whole Buffer.
            var bytes = new byte[referencedBytes.Length];
            Buffer.BlockCopy(referencedBytes.Buffer, referencedBytes.Offset, bytes, 0, referencedBytes.Length);
            return bytes;
        }

        /// <summary>
        /// Compares the bytes one at a time through the relative indexers. A null second argument
        /// gives false. A null first argument is not checked.
        /// </summary>
        public static bool IsBytesEquals(this IReferencedBytes referencedBytes1, IReferencedBytes referencedBytes2)
        {
            if (referencedBytes2 == null) return false;

            if(referencedBytes1.Length != referencedBytes2.Length) return false;

            for(var i=0; i<referencedBytes1.Length; ++i) if(referencedBytes1[i] != referencedBytes2[i]) return false;

            return true;
        }

   
    }
}
