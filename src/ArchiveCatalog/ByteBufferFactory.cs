/*
 * Hands out RefDataBlock buffers whose storage comes from one MemoryBlockPool owned by the
 * factory, and disposing the factory disposes that pool. Create is the public way to build one,
 * since the constructor is protected. Allocate only reserves space, while CopyFrom also fills it.
 */
using System;

namespace ArchiveCatalog
{
  public class ByteBufferFactory : BufferManager, IDisposable
  {
    private readonly MemoryBlockPool _memoryPool;

    protected ByteBufferFactory(long poolSize , int blockSize) {
      this._memoryPool = new MemoryBlockPool(poolSize , blockSize);
    }

    public static BufferManager Create(long poolSize = 16777216L , int blockSize = 524288) {
      return new ByteBufferFactory(poolSize , blockSize);
    }

    public RefDataBlock Allocate(int size) {
      return new ByteBufferAdapter(new Segment<byte>((BlockSource<byte>) this._memoryPool , size));
    }

    public RefDataBlock CopyFrom(byte[] data) {
      return this.CopyFrom(data , 0 , data.Length);
    }

    public RefDataBlock CopyFrom(byte[] data , int offset , int count) {
      // Reads count bytes from data starting at offset, and writes them at the segment's Offset
      // within its Data array.
      Segment<byte> segment = new Segment<byte>((BlockSource<byte>) this._memoryPool , count);
      System.Buffer.BlockCopy(data , offset , segment.Data() , segment.Offset() , count);
      return new ByteBufferAdapter(segment);
    }

    public void Dispose() {
      this._memoryPool.Dispose();
    }
  }
}
