/*
 * Forces a blocking full garbage collection; ArchiveLoader calls it around each loading step.
 */
using System;

namespace App.Archive
{
    static class MemoryCleaner
    {
        public static void CollectGarbage()
        {
            GC.Collect(2, GCCollectionMode.Forced);
        }
    }
}
