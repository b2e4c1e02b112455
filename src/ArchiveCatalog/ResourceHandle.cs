/*
 * Pairs a native handle with a FragmentIndex descriptor; both are fixed at construction.
 */
using System;

namespace ArchiveCatalog
{
	internal class ResourceHandle
	{
		public readonly IntPtr Handle;

		public readonly FragmentIndex Descriptor;

		public ResourceHandle(IntPtr handle, FragmentIndex descriptor)
		{
			Handle = handle;
			Descriptor = descriptor;
		}
	}
}
