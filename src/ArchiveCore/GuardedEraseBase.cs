namespace ArchiveCore
{
	using System;

	/// <summary>
	/// Base for erase handlers that must be prepared before a file can be erased; all steps for one
	/// file run under a single lock.
	/// </summary>
	internal abstract class GuardedEraseBase : ErasureHandlerBase
	{
		protected readonly HandleCloser closer;
		protected abstract bool CanErase(FileRecord file, ErasePlan plan);
		protected abstract void Prepare();
		protected abstract void Erase(FileRecord file, ErasePlan plan);
		/// <summary>
		/// Processes the file. This is a multi-threaded call, so there is a need in locking.
		/// </summary>
		/// <param name="file">file data</param>
		/// <param name="plan">erase plan</param>
		public void Process(FileRecord file, ErasePlan plan)
		{
			lock (syncRoot)
			{
				// Prepare only when the file cannot yet be erased, then check again; if it still
				// cannot, its handle is released instead of erased.
				if (!CanErase(file, plan))
					Prepare();

				if (CanErase(file, plan))
					Erase(file, plan);
				else
					ReleaseHandle(file.IntPtr);
			}
		}

		protected readonly object syncRoot = new object();

		protected GuardedEraseBase(HandleCloser handleCloser)
		{
			closer = handleCloser;
		}

		protected void ReleaseHandle(IntPtr handle)
		{
			closer.RemoveFileLinks(handle);
		}
	}
}
