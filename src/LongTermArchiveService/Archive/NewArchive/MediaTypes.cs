/*
 * Bit flags, so Video | Sound gives 3 for both kinds and None is 0.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    [Flags]
    public enum MediaTypes
    {
        None = 0,
        Video = 1,
        Sound = 2
    }
}
