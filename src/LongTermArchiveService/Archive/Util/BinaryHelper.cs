/*
 * Tests whether a byte buffer, read from a given offset, begins with a given byte pattern.
 */
using System;

namespace LongTermArchiveService.Archive.Util;

public static class BinaryHelper
{
    public static bool IsStartWith(Byte[] bytes, int offset, int count, byte[] pattern)
    {
        // A window shorter than the pattern can never match, and an empty pattern always matches.
        if (count < pattern.Length)
            return false;
        for (var i = 0; i < pattern.Length; i++)
            if (pattern[i] != bytes[offset + i])
                return false;
        return true;
    }
}
