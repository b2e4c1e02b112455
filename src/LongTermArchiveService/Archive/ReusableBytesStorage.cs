/*
 * Byte-array pool built on the WCF BufferManager. AcquireData takes a buffer at least 32 bytes
 * larger than requested and zeroes the 32 bytes after the requested size. ReleaseData gives the
 * buffer back, and Dispose clears the pool.
 */
using System.ServiceModel.Channels;

namespace LongTermArchiveService.Archive;
public class ReusableBytesStorage : IReusableStorage<byte>
{
    // Буфер в конце всегда остается забитым нулями.
    private const int BufferPaddingSize = 32;

    private readonly BufferManager _bufferManager;

    /// <summary>
    /// By default the pool is 16 MiB and the largest pooled buffer is 512 KiB.
    /// </summary>
    public ReusableBytesStorage(long maxBufferPoolSize = 16 * 1024 * 1024, int maxBufferSize = 512 * 1024)
    {
        _bufferManager = BufferManager.CreateBufferManager(maxBufferPoolSize, maxBufferSize);
    }

    public byte[] AcquireData(int size)
    {
        // The pool may return a larger buffer that has been used before. Only the bytes from size
        // to size+31 are cleared here.
        var bytes = _bufferManager.TakeBuffer(size + BufferPaddingSize);
        Array.Clear(bytes, size, BufferPaddingSize);
        return bytes;
    }

    public void ReleaseData(byte[] array)
    {
        _bufferManager.ReturnBuffer(array);
    }
    public void Dispose()
    {
        _bufferManager.Clear();
    }
}
