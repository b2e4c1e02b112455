/*
 * Keeps an index identity together with an array of file handles that are resolved through
 * File.GetFile. It also computes the index's serialized size, compares its content with another
 * index, and removes a file by position.
 */
using System;
using System.Linq;

namespace LongTermArchiveService.Archive.NewArchive
{
	internal class ArchiveIndex
	{
		public readonly IndexInitializer IndexInitializer;

		public IntPtr[] Files { get; private set; }

		public ArchiveIndex(IndexInitializer indexInitializer, IntPtr[] files)
		{
			this.IndexInitializer = indexInitializer;
			Files = files;
		}

		public int ToBytesLength
		{
			get
			{
				// The serialized size is the version block, the initializer, a fixed four bytes,
				// and the length of each file in the array.
				return VersionUtils.VersionInfoLength + IndexInitializer.ToBytesLength + 4 +
				       Files.Sum(intPtr => File.GetFile(intPtr).ToBytesLength);
			}
		}

		/// <summary>
		/// Compares content, not references: the initializers must match and the files are compared
		/// pairwise in order, so the same files in a different order count as different.
		/// </summary>
		public bool IsSame(object other)
		{
			var other_ = other as ArchiveIndex;
			if (other_ == null)
				return false;

			if (!IndexInitializer.IsSame(other_.IndexInitializer))
				return false;
			if (Files.Length != other_.Files.Length)
				return false;
			for (var i = 0; i < Files.Length; i++) {
				var file = File.GetFile(Files[i]);
				var otherFile = File.GetFile(other_.Files[i]);
				if (!file.IsSame(otherFile))
					return false;
			}

			return true;
		}

		public void RemoveFileAt(int deleteIndex)
		{
			if (deleteIndex < 0 || deleteIndex >= Files.Length)
				throw new IndexOutOfRangeException("ArchiveIndex");

			// Copies the part before the index and the part after it into an array one shorter.
			// For example, length 5 and index 2 copies slots 0..1, then copies old slots 3..4 into
			// new slots 2..3.
			var newFiles = new IntPtr[Files.Length - 1];
			if (deleteIndex > 0)
				Array.Copy(Files, 0, newFiles, 0, deleteIndex);
			if (deleteIndex < Files.Length - 1)
				Array.Copy(Files, deleteIndex + 1, newFiles, deleteIndex, Files.Length - deleteIndex - 1);
			Files = newFiles;
		}
	}
}
