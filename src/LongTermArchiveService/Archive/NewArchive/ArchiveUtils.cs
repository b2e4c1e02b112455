/*
 * Forces an immediate garbage collection of every generation, up to generation 2.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    static class ArchiveUtils
    {
        public static void CallForcedGrabageCollect()
        {
            GC.Collect(2, GCCollectionMode.Forced);
        }
    }
}
