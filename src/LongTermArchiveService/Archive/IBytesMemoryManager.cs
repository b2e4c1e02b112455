using System;

namespace LongTermArchiveService.Archive
{
  /// <summary>
  /// Provides methods for creating new instances of referenced memory.
  /// </summary>
  public interface IBytesMemoryManager :IDisposable
  {
    /// <summary>
    /// Creates empty buffer.
    /// </summary>
    /// <param name="size">Size of bytes buffer in bytes.</param>
    /// <returns></returns>
    IReferencedBytes CreateReferencedBytes(int size);

    /// <summary>
    /// Creates buffer from provided array.
    /// </summary>
    /// <param name="bytes">Array of bytes.</param>
    /// <returns></returns>
    IReferencedBytes CreateReferencedBytesFrom(byte[] bytes);

    /// <summary>
    /// Creates buffer from provided byte array from network buffer.
    /// </summary>
    /// <param name="bytes">Array of bytes.</param>
    /// <param name="offset">Offset from the origin of a byte array.</param>
    /// <param name="count">Number of bytes.</param>
    /// <returns></returns>
    IReferencedBytes CreateReferencedBytesFrom(byte[] bytes, int offset, int count);
  }
}
