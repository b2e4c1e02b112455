/*
 * Forces an immediate garbage collection of all generations, up to generation 2.
 */
namespace ArchiveCore
{
	using System;

	internal static class MemoryReclaimer
	{
		public static void Collect()
		{
			GC.Collect(2, GCCollectionMode.Forced);
		}
	}
}
