/*
 * Extension helpers that wrap byte arrays in ReusableArray or ReferencedBytes, and copy the valid
 * window of a ReusableArray into a new array.
 */
using LongTermArchiveService.Archive.ReusableStorages;

namespace LongTermArchiveService.Archive;
public static class ReusableArrayExtensions
{
    public static IReferencedBytes AsReferencedBytes(this byte[] bytes) => new ReferencedBytes(new ReusableArray<byte>(bytes));
    public static IReferencedBytes AsReferencedBytes(this byte[] array, int offset, int length)
                => new ReferencedBytes(new ReusableArray<byte>(array, offset, length));

    public static ReusableArray<byte> AsReusableArray(this byte[] bytes) => new ReusableArray<byte>(bytes);

    public static byte[] GetBytesCopy(this ReusableArray<byte> reusableArray)
    {
        // Copies only Length bytes starting at Offset, so in the result the data starts at index
        // 0.
        var byteArray = new byte[reusableArray.Length];
        Buffer.BlockCopy(reusableArray.Data, reusableArray.Offset, byteArray, 0, byteArray.Length);
        return byteArray;
    }

    // https://github.com/dotnet/runtime/blob/701c76dd29e6c85b2b7d7e0fa965df35ac8e2a33/src/libraries/System.Private.CoreLib/src/System/Array.cs#L2734-L2736
    public static ReusableArray<byte> GetCopyOptimizedForBytes(this ReusableArray<byte> reusableArray, int newCapacity)
    {
        // The new array is newCapacity long but holds at most the source's Length bytes. For
        // example, capacity 100 from a 40-byte source copies 40 bytes and reports Length 40, while
        // capacity 10 copies only the first 10.
        var newArray = new byte[newCapacity];
        var newLength = newCapacity;
        if (newLength > reusableArray.Length)
            newLength = reusableArray.Length;

        Buffer.BlockCopy(reusableArray.Data, reusableArray.Offset, newArray, 0, newLength);
        return new ReusableArray<byte>(newArray, 0, newLength);
    }
}
