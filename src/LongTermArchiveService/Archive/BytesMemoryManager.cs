/*
 * Hands out pooled byte buffers wrapped as counted references. One ReusableBytesStorage, built
 * from the pool and buffer size limits, backs every ReusableArray this manager creates, and each
 * array is wrapped in a ReferencedBytes. The copy overloads fill a pooled buffer from a caller
 * array. Disposing the manager disposes the shared storage.
 */
using LongTermArchiveService.Archive.ReusableStorages;

namespace LongTermArchiveService.Archive {
    public class BytesMemoryManager : IBytesMemoryManager {
        private readonly ReusableBytesStorage _reusableBytesStorage;

        /// <summary>
        /// Protected, so callers outside derived classes go through CreateMemoryManager.
        /// </summary>
        protected BytesMemoryManager(long maxBufferPoolSize, int maxBufferSize) {
            _reusableBytesStorage = new ReusableBytesStorage(maxBufferPoolSize, maxBufferSize);
        }

        /// <summary>
        /// The defaults are a 16 MiB pool and 512 KiB per buffer.
        /// </summary>
        public static IBytesMemoryManager CreateMemoryManager(long maxBufferPoolSize = 16 * 1024 * 1024,
            int maxBufferSize = 512 * 1024) {
            return new BytesMemoryManager(maxBufferPoolSize, maxBufferSize);
        }

        public IReferencedBytes CreateReferencedBytes(int size) {
            var reusableArray = new ReusableArray<byte>(_reusableBytesStorage, size);
            var refBytes = new ReferencedBytes(reusableArray);
            return refBytes;
        }

        public IReferencedBytes CreateReferencedBytesFrom(byte[] bytes) {
            return CreateReferencedBytesFrom(bytes, 0, bytes.Length);
        }

        public IReferencedBytes CreateReferencedBytesFrom(byte[] bytes, int offset, int count) {
            var reusableArray = new ReusableArray<byte>(_reusableBytesStorage, count);
            // The target starts at the array's Offset. A count that runs past either array makes
            // BlockCopy throw.
            System.Buffer.BlockCopy(bytes, offset, reusableArray.Data, reusableArray.Offset, count);
            var refBytes = new ReferencedBytes(reusableArray);
            return refBytes;
        }

        public void Dispose() {
            _reusableBytesStorage.Dispose();
        }
    }
}
