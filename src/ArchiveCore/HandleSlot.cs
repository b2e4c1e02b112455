/*
 * Pairs a native handle with an integer index as an immutable value.
 */
namespace ArchiveCore
{
	using System;

	internal struct HandleSlot
	{
		public readonly IntPtr Handle;

		public readonly int Index;

		public HandleSlot(IntPtr handle, int index)
		{
			Handle = handle;
			Index = index;
		}
	}
}
