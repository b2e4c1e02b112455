/*
 * Exposes a window of Length bytes at a fixed offset inside another byte view, shifting every
 * index and position by that offset. The constructor checks that the window fits and keeps its own
 * referenced copy of the source, which Dispose disposes. CreateView, CreateReferencedCopy and
 * Slice each build a further window through Create.
 */
using System;

namespace ArchiveCore {

/// <summary>
///     The class that allows to create wrapped references that create references
///     to an array's piece.
/// </summary>
public class ByteRangeView : IByteView, IReferenceCopyable, IDisposable {
    #region Private fields

    private readonly int _siteStartOffset;
    private readonly int _siteLength;

    private readonly IByteView _allocatedSite;

    #endregion

    /// <summary>
    /// With a start offset of 4, index 2 reads and writes byte 6 of the source view.
    /// </summary>
    public byte this[int index] {
        get {
            return this._allocatedSite[this._siteStartOffset + index];
        }
        set {
            this._allocatedSite[this._siteStartOffset + index] = value;
        }
    }

    public static IByteView Create(
        IByteView referencedBytes, int startIndex, int length) {
        return new ByteRangeView(referencedBytes, startIndex, length);
    }

    /// <summary>
    ///     Initializes a new instance of a class.
    /// </summary>
    private ByteRangeView(IByteView referencedBytes, int startIndex, int length) {
        if (referencedBytes is null) {
            throw new ArgumentNullException(nameof(referencedBytes));
        }

        // Start may equal the source length only when length is 0. For a 10-byte source, start 8
        // with length 2 passes, and length 3 throws.
        if (startIndex < 0 || startIndex > referencedBytes.Length) {
            throw new ArgumentOutOfRangeException(nameof(startIndex));
        }

        if (length < 0 || (startIndex + length) > referencedBytes.Length) {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        this._siteStartOffset = startIndex;
        this._siteLength = length;
        this._allocatedSite = (IByteView) referencedBytes.CreateReferencedCopy();
    }

    public void Dispose() {
        this._allocatedSite.Dispose();
    }

    public IReferenceCopyable CreateReferencedCopy() {
        return ByteRangeView.Create(
            this._allocatedSite, this._siteStartOffset, this._siteLength);
    }

    public int Position {
        get {
            return this._allocatedSite.Position + this._siteStartOffset;
        }
    }

    public int Length {
        get {
            return this._siteLength;
        }
    }

    /// <summary>
    /// Returns the underlying array as a whole, not only the window's bytes.
    /// </summary>
    public byte[] Data {
        get {
            return this._allocatedSite.Data;
        }
    }

    public IByteView CreateView() {
        return ByteRangeView.Create(
            this._allocatedSite, this._siteStartOffset, this._siteLength);
    }

    /// <summary>
    /// Start and length are checked against this window's Length, and the new view reaches the
    /// source through both offsets.
    /// </summary>
    public IByteView Slice(int startIndex, int length) {
        return ByteRangeView.Create(this, startIndex, length);
    }
}
}
