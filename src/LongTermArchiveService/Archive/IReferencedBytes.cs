using LongTermArchiveService.Archive.Config;
using System;

namespace LongTermArchiveService.Archive
{
  /// <summary>
  /// Provides an interface for reference counted bytes.
  /// </summary>
  public interface IReferencedBytes : IReferencedData
  {
    int Offset { get; }
    /// <summary>
    /// Size of bytes arr.
    /// </summary>
    int Length { get; }

    /// <summary>
    /// Static buffer of bytes.
    /// </summary>
    byte[] Buffer { get; }

    /// <summary>
    /// relativeIndex counts from this view's Offset, not from index 0 of Buffer.
    /// </summary>
    byte this[int relativeIndex] { get; set; }

    IReferencedBytes CreateReferencedBytesCopy();

    IReferencedBytes CreateSubReferencedBytes(int startIndex, int length);
  }
}
