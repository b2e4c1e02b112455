using System;

namespace LongTermArchiveService.Archive
{
  /// <summary>
  /// Provides an interface for referencing unsafe(not protected by GC) bytes.
  /// </summary>
  public interface IUnsafeBytes : IReferencedData
  {
    /// <summary>
    /// Pointer for unsafe memory.
    /// </summary>
    IntPtr Ptr { get; }

    /// <summary>
    /// Size of byte arr.
    /// </summary>
    int Length { get; }

    /// <summary>
    /// Gets a copy of current link.
    /// </summary>
    IUnsafeBytes CreateSubBytes(int offset);

  }
}
