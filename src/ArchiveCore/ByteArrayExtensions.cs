/*
 * Wraps byte arrays as views or segments, and copies a segment's contents into new arrays, either
 * in full or up to a requested size.
 */
namespace ArchiveCore {

public static class ByteArrayExtensions {
    public static IByteView AsByteView(this byte[] bytes) {
        return new ByteView(new Segment<byte>(bytes));
    }

    public static IByteView AsByteViewRange(
        this byte[] bytes, int startIndex, int length) {
        return new ByteView(
            new Segment<byte>(bytes, startIndex, length));
    }

    public static Segment<byte> AsSegment(this byte[] bytes) {
        return new Segment<byte>(bytes);
    }

    /// <summary>
    /// Copies exactly Count bytes, starting at the segment's Offset, into a new array, so the
    /// result shares no storage with the source.
    /// </summary>
    public static byte[] ToArray(this Segment<byte> arraySegment) {
        byte[] newArray = new byte[arraySegment.Count];
        System.Buffer.BlockCopy(
            arraySegment.Array, arraySegment.Offset, newArray, 0, newArray.Length);
        return newArray;
    }

    public static Segment<byte> TakeBytes(
        this Segment<byte> arraySegment, int size) {
        // For a 3-byte segment and size 5, a 5-byte array is made and 3 bytes are copied; the last
        // 2 bytes lie outside the returned segment.
        byte[] newArray = new byte[size];

        int newArraySize = size;
        if (newArraySize > arraySegment.Count) {
            newArraySize = arraySegment.Count;
        }

        System.Buffer.BlockCopy(
            arraySegment.Array, arraySegment.Offset, newArray, 0, newArraySize);
        // The returned segment takes its count from the copied length, not from size.
        return new Segment<byte>(newArray, 0, newArraySize);
    }
}
}
