/*
 * Pins the buffer behind an IReferencedBytes so a raw pointer into it stays fixed. The pointer is
 * placed at the view's Offset plus an extra offset. Copies and sub-views pin the buffer again but
 * share the same IReferencedBytes object rather than taking a new reference. Dispose frees this
 * instance's pin and disposes that shared object.
 */
using System;
using System.Runtime.InteropServices;

namespace LongTermArchiveService.Archive.ReusableStorages
{
    public partial class ReferencedImageUnsafeBytes : IUnsafeBytes
    {
        private readonly IReferencedBytes _referencedBytes;
        private readonly GCHandle _pinnedArray;

        private readonly int _offset;


        public ReferencedImageUnsafeBytes(IReferencedBytes referencedBytes) : this(referencedBytes, 0)
        {

        }

        public ReferencedImageUnsafeBytes(IReferencedBytes referencedBytes, int offset)
        {
            _referencedBytes = referencedBytes;
            _offset = offset;
            _pinnedArray = GCHandle.Alloc(referencedBytes.Buffer, GCHandleType.Pinned);
            // For example, Offset 8 and offset 4 put Ptr 12 bytes past the start of the pinned
            // array.
            Ptr = _pinnedArray.AddrOfPinnedObject() + referencedBytes.Offset + offset;
        }

        public void Dispose()
        {
            _pinnedArray.Free();
            _referencedBytes.Dispose();
        }


        public IReferencedData CreateReferencedCopy()
        {
            return new ReferencedImageUnsafeBytes(_referencedBytes, _offset);
        }


        public nint Ptr { get; }

        /// <summary>
        /// This is the number of bytes from Ptr to the end of the view.
        /// </summary>
        public int Length => _referencedBytes.Length - _offset;

        /// <summary>
        /// Offsets add up relative to this view, so a sub-bytes at 4 of a view at 2 starts at 6.
        /// </summary>
        public IUnsafeBytes CreateSubBytes(int offset)
        {
            return new ReferencedImageUnsafeBytes(_referencedBytes, _offset + offset);
        }
    }
}
