/*
 * Stores up to two index ids for a file, with Guid.Empty marking a free slot. Add fills the first
 * slot, then the second, and throws on a third. Remove moves the second id into the first slot, so
 * the ids stay packed.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
	/// <summary>
	/// Because this is a struct, Add and Remove change only the copy they are called on. A value
	/// taken from a dictionary must be stored back for the change to last.
	/// </summary>
	internal struct ArchiveIndexesList : IEnumerable<Guid>
	{
		private Guid _firstId;
		private Guid _secondId;

		/// <summary>
		/// Counts only the slots that are not free.
		/// </summary>
		public int Count {
			get {
				var count = 0;
				if (!_firstId.Equals(Guid.Empty))
					count++;
				if (!_secondId.Equals(Guid.Empty))
					count++;
				return count;
			}
		}

		public Guid First {
			get { return _firstId; }
		}

		public IEnumerator<Guid> GetEnumerator()
		{
			if (!_firstId.Equals(Guid.Empty))
				yield return _firstId;
			if (!_secondId.Equals(Guid.Empty))
				yield return _secondId;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public bool Contains(ArchiveIndex archiveIndex)
		{
			return _firstId.Equals(archiveIndex.IndexInitializer.IndexId) ||
				_secondId.Equals(archiveIndex.IndexInitializer.IndexId);
		}

		public void Remove(ArchiveIndex index)
		{
			if (_firstId.Equals(index.IndexInitializer.IndexId)) {
				_firstId = _secondId;
				_secondId = Guid.Empty;
			} else if (_secondId.Equals(index.IndexInitializer.IndexId))
				_secondId = Guid.Empty;
		}

		public void Add(ArchiveIndex index)
		{
			if (_firstId.Equals(Guid.Empty))
				_firstId = index.IndexInitializer.IndexId;
			else if (_secondId.Equals(Guid.Empty))
				_secondId = index.IndexInitializer.IndexId;
			else
				throw new ArchiveInternalException("Attempt to add an association to a third index file");
		}
	}
}
