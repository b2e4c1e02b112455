namespace LongTermArchiveService.Archive.Util;

public static class EqualityHelper
{
    /// <summary>
    /// True when every byte is 0, as in a block of a file that was sized but never written.
    /// </summary>
    public static bool IsBytesEmpty(byte[] bytes)
    {
        return Array.TrueForAll(bytes, b => b == 0);
    }

    public static bool AreBytesEquals(byte[] bytes1, byte[] bytes2)
    {
        return bytes1.AsSpan().SequenceEqual(bytes2);
    }

    public static bool AreBytesEquals(byte[] bytes1, int offset1, int count1, byte[] bytes2, int offset2, int count2)
    {
        return bytes1.AsSpan(offset1, count1).SequenceEqual(bytes2.AsSpan(offset2, count2));
    }
}
