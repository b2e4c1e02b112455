/*
 * Window of Offset and Length over a T[] that may come from a storage pool. Arrays from a pool
 * count their consumers, starting at one for the creator. They return the buffer to the storage
 * when that count drops to zero. Arrays built over a caller's array have no storage, so releasing
 * them does nothing.
 */
using System;
using System.Threading;

// ReSharper disable once CheckNamespace
namespace LongTermArchiveService.Archive {
    public class ReusableArray<T> : IReleasable {
        protected T[] RawData;
        protected int RawOffset;
        protected int RawLength;
        protected readonly IReusableStorage<T> Storage;
        /// <summary>
        /// Changed only through Interlocked in AddConsumers and DelConsumers.
        /// </summary>
        protected int ConsumersCount;

        public int Offset {
            get { return RawOffset; }
        }

        public int Length {
            get { return RawLength; }
        }

        public T[] Data {
            get { return RawData; }
        }

        public int Capacity {
            get { return RawData.Length; }
        }

        /// <summary>
        /// The index is relative to Offset. It is checked only against the underlying array, not
        /// against Length.
        /// </summary>
        public T this[int i] {
            get { return RawData[RawOffset + i]; }
            set { RawData[RawOffset + i] = value; }
        }

        public ReusableArray(T[] data, int offset, int length) {
            if (data == null) {
                throw new ArgumentNullException("data");
            }
            RawData = data;
            RawOffset = offset;
            RawLength = length;
        }

        public ReusableArray(T[] data) {
            if (data == null) {
                throw new ArgumentNullException("data");
            }
            RawData = data;
            RawOffset = 0;
            RawLength = data.Length;
        }

        public ReusableArray(IReusableStorage<T> storage, int size) {
            if (storage == null) {
                throw new ArgumentNullException("storage");
            }
            Storage = storage;
            // Length is set to the requested size. Capacity reports the length of whatever array
            // the storage returns.
            RawData = storage.AcquireData(size);
            RawOffset = 0;
            RawLength = size;
            // The creator counts as the first consumer. Its DelConsumers(1) releases the buffer
            // unless others were added.
            AddConsumers(1);
        }

        public void SetLength(int newLength) {
            // Both limits are checked against the whole array length, not against each other.
            if (newLength < 0 || newLength > RawData.Length) {
                throw new ArgumentOutOfRangeException("newLength");
            }
            RawLength = newLength;
        }

        public void SetOffset(int newOffset) {
            if (newOffset < 0 || newOffset > RawData.Length) {
                throw new ArgumentOutOfRangeException("newOffset");
            }
            RawOffset = newOffset;
        }

        public bool CanAdd() {
            // Room is measured from the start of the array, regardless of Offset.
            return RawLength < RawData.Length;
        }

        public void Add(T item) {
            if (!CanAdd()) {
                throw new Exception("Can't add");
            }
            // The item is written at absolute position RawLength, and Offset is not added.
            RawData[RawLength] = item;
            RawLength++;
        }

        /// <summary>
        /// Builds a new unpooled array. Example: with Length 10 and newCapacity 4, the first 4
        /// items from Offset are copied and the result has Length 4. With newCapacity 16, all 10
        /// items are copied and 6 slots stay default.
        /// </summary>
        public ReusableArray<T> GetCopy(int newCapacity) {
            var tmpRawData = new T[newCapacity];
            var countToCopy = newCapacity;
            if (countToCopy > RawLength) {
                countToCopy = RawLength;
            }
            Array.Copy(RawData, RawOffset, tmpRawData, 0, countToCopy);
            return new ReusableArray<T>(tmpRawData, 0, countToCopy);
        }

        public void AddConsumers(int cnt) {
            Interlocked.Add(ref ConsumersCount, cnt);
        }

        public void DelConsumers(int cnt) {
            // Only the call that brings the count exactly to zero releases the buffer.
            if (Interlocked.Add(ref ConsumersCount, -cnt) == 0) {
                ReleaseData();
            }
        }

        protected void ReleaseData() {
            // Storage is null for arrays wrapped by the two array constructors.
            if (Storage != null) {
                Storage.ReleaseData(RawData);
            }
        }
    }
}
