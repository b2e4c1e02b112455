/*
 * Picks archived files to delete until the bytes queued for the given drives reach a requested
 * total. TakeFilesToDelete runs two passes over thinning layers 0 to 2. The first pass takes files
 * past their retention period and the second takes the rest, each step adding the oldest eligible
 * file from the collections in the shared description map. A chosen file is removed from its
 * collection and recorded as pending, with its length added to its drive's byte total.
 * OnDescriptionChecked later drops a pending entry and subtracts its bytes.
 */
namespace ArchiveCore
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;

	/// <summary>
	/// Selects archived files to be deleted in order to free space on drives.
	/// </summary>
	internal class DeferredFileDeleter : IFileDeleter
	{
		/// <summary>
		/// Lock supplied by the owner of the description map; it is held only while the map's
		/// values are copied.
		/// </summary>
		private readonly object _lockAccessCache;

		private readonly Dictionary<DriveIdentity, IArchiveNodeCollection> _cacheForDescriptionsMap;

		private DriveMonitor _deletedFilesInformation;

		/// <summary>
		/// Bytes selected for deletion per drive.
		/// </summary>
		private readonly UsageTracker _cacheForDeletedBytes = new UsageTracker();

		/// <summary>
		/// Files selected but not yet reported through OnDescriptionChecked; guarded by
		/// _monitorObjectForDeleteFileInfo together with _cacheForDeletedBytes, so both change in
		/// step.
		/// </summary>
		private readonly List<PendingDelete> _deletedFilesInfo = new List<PendingDelete>();

		private readonly object _monitorObjectForDeleteFileInfo = new object();

		public DeferredFileDeleter(Dictionary<DriveIdentity, IArchiveNodeCollection> cacheForDescriptionsMap,
			object lockAccessForCacheForDescriptionsMap,
			DriveMonitor deletedFilesForCacheInformation)
		{
			// Only the map is checked; the lock and monitor arguments are stored as given.
			if (cacheForDescriptionsMap == null)
				throw new ArgumentNullException(nameof(cacheForDescriptionsMap));

			_cacheForDescriptionsMap = cacheForDescriptionsMap;
			_lockAccessCache = lockAccessForCacheForDescriptionsMap;
			_deletedFilesInformation = deletedFilesForCacheInformation;
		}

		/// <summary>
		/// Receives the list of files to be deleted.
		/// </summary>
		/// <param name="minimumRequiredBytes">minimum number of bytes needs to be deleted.</param>
		/// <param name="drives">List of all the available drives</param>
		/// <returns>List of files to be deleted.</returns>
		public List<FileRecord> TakeFilesToDelete(long minimumRequiredBytes, List<IStorageDrive> drives)
		{
			// Any exception is logged and turned into an empty list, so the caller gets no files
			// rather than an error.
			try
			{
				// 1st pass, obsolete files.
				for (int i = 0; i < 3; i++)
				{
					// The total includes files selected in earlier calls that are still pending,
					// so with 500 bytes pending and 400 requested the loop adds nothing.
					while (GetCachedBytesToDelete(drives) < minimumRequiredBytes)
					{
						// A false result means no candidate is left at this layer for this pass,
						// so the search moves to the next layer.
						if (!AddFileWithMinTimeToDeleteList(drives, true, i))
							break;
					}
				}

				// 2nd pass, files that are not obsolete yet.
				for (int i = 0; i < 3; i++)
				{
					while (GetCachedBytesToDelete(drives) < minimumRequiredBytes)
					{
						if (!AddFileWithMinTimeToDeleteList(drives, false, i))
							break;
					}
				}

				// Returns every pending entry on the given drives, including entries selected in
				// earlier calls.
				var res = new List<FileRecord>();

				lock (_monitorObjectForDeleteFileInfo)
				{
					foreach (var fileInfo in _deletedFilesInfo)
					{
						if (FileFilter.IsFileFromStorageDrive(fileInfo.File, drives))
							res.Add(fileInfo.File);
					}
				}

				return res;
			}
			catch (Exception e)
			{
				Diagnostics.ErrorReporter.LogInfoException(e, "Error receipt of files on deleting.");
				return new List<FileRecord>();
			}
		}

		/// <summary>
		/// Only the given drives count; a drive with no entry adds zero.
		/// </summary>
		private long GetCachedBytesToDelete(List<IStorageDrive> drives)
		{
			long totalBytes = 0;
			foreach (var drive in drives)
			{
				long freeBytes;
				if (_cacheForDeletedBytes.TryGetValue(drive, out freeBytes))
					totalBytes += freeBytes;
			}

			return totalBytes;
		}

		/// <summary>
		/// An item has been deleted.
		/// </summary>
		/// <param name="file"> The file that has been deleted.</param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "<Pending>")]
		public void OnDescriptionChecked(FileRecord file)
		{
			lock (_monitorObjectForDeleteFileInfo)
			{
				// Matches by Equals, and only the first matching entry is removed.
				var info = _deletedFilesInfo.Find(pending => pending.File.Equals(file));
				if (info != null)
				{
					_deletedFilesInfo.Remove(info);
					// Subtracts the length recorded at selection, so the drive total returns to
					// what it was before this file was added.
					_cacheForDeletedBytes.AddBytes(info.Drive, -info.Length);
				}
			}
		}

		private void AddPorterytTo_cacheForDeletedBytes(FileRecord file, IStorageDrive portery)
		{
			lock (_monitorObjectForDeleteFileInfo)
			{
				long fileSize = file.File.FileHeader.FileLength;
				_cacheForDeletedBytes.AddBytes(portery, fileSize);

				_deletedFilesInfo.Add(new PendingDelete
					{
						File = file,
						Length = fileSize,
						Drive = portery
					});
			}
		}

		/// <summary>
		///	Finds the least recently used file among the collections checked <paramref name="iteration" /> times and adds it to the delete list.
		/// </summary>
		/// <returns>True if found, false otherwise.</returns>
		[SuppressMessage("ReSharper", "LoopCanBeConvertedToQuery")]
		private bool AddFileWithMinTimeToDeleteList(List<IStorageDrive> drives, bool searchForDeleted, int iteration)
		{
			// The iteration number is the thinning layer a collection's header must match.
			int needToFindCacheDescriptionAtStep = iteration;

			List<IArchiveNodeCollection> cacheForOneDescriptions = new List<IArchiveNodeCollection>();
			// Copies the values under the map's lock so that the rest of the method works on a
			// snapshot without holding that lock.
			lock (_lockAccessCache)
			{
				cacheForOneDescriptions.AddRange(_cacheForDescriptionsMap.Values);
			}

			ErasureLog.LogDescriptions(drives, searchForDeleted, cacheForOneDescriptions, string.Format("AddFileWithMinTimeToDeleteList ({0})", needToFindCacheDescriptionAtStep));
			// Keeps only the groups in which at least one collection is at the requested thinning
			// layer.
			var enumerable = from x in GroupSelector.GetDescriptionsGroupByMediaDescription(cacheForOneDescriptions)
				                 where x.Any(cacheForOneDescription => cacheForOneDescription.Header().ThinningLayer == needToFindCacheDescriptionAtStep)
				                 select x;
			var onlyFirstCached = new List<IArchiveNodeCollection>();
			foreach (var cached in enumerable)
			{
				if (cached.Any())
				{
					// There is no need to check details.
					if (cached.Count == 1)
					{
						onlyFirstCached.AddRange(cached);
					}
					else
					{
						// With several collections in a group, GroupSelector chooses one for this
						// layer; a null result skips the group.
						var selectedFirst = GroupSelector.FindCacheForOneDescriptionWithoutDependencyByThinningLayer(cached, needToFindCacheDescriptionAtStep);
						if (selectedFirst != null)
						{
							ErasureLog.LogDescriptionShort(selectedFirst, "fordelete");
							onlyFirstCached.Add(selectedFirst);
						}
					}
				}
			}
			if (!onlyFirstCached.Any())
				return false;

			IArchiveNodeCollection first = GetMinDateDispatchedOrObsoledArchive(onlyFirstCached, searchForDeleted, drives);
			if (first == null)
				return false;

			ErasureLog.LogDescriptionShort(first, "select");

			FileRecord end;
			IStorageDrive archiveAvailabilityInformation;
			// This can fail if the chosen collection's first eligible file changed since the scan,
			// or if that file's drive is not in the list.
			if (!GetFirstAvailableAndRemove(first, searchForDeleted, drives, out end, out archiveAvailabilityInformation))
				return false;
			ErasureLog.LogDescriptionShort(first, "erase");

			AddPorterytTo_cacheForDeletedBytes(end, archiveAvailabilityInformation);
			return true;
		}

		[SuppressMessage("ReSharper", "LoopCanBeConvertedToQuery")]
		private static IArchiveNodeCollection GetMinDateDispatchedOrObsoledArchive(IEnumerable<IArchiveNodeCollection> onlyFirstCachedList, bool searchForDeleted, List<IStorageDrive> drives)
		{
			// Starting at MaxValue lets the first eligible collection win; a later one replaces it
			// only if its date is strictly earlier.
			DateTime minDispatchTime = DateTime.MaxValue;
			IArchiveNodeCollection ans = null;
			foreach (var onlyFirstCached in onlyFirstCachedList)
			{
				lock (onlyFirstCached.Content())
				{
					// Only the first child that is not being written or waiting deletion and lies
					// on a given drive is examined. The loop breaks either way, so that child's
					// LastSaved date stands for the whole collection.
					foreach (var current in onlyFirstCached.Children())
					{
						if (!FileFilter.IsFileWritingOrWaitingDeletion(current) && FileFilter.IsFileFromStorageDrive(current, drives))
						{
							var utcNow = DateTime.UtcNow;
							var archiveLastUsed = current.File.FileHeader.LastSaved.TimeUtc();
							bool obsoled = IsObsoled(archiveLastUsed, utcNow, onlyFirstCached.Owner());

							// Skips the collection when its obsolescence does not match the pass
							// or its date is not earlier. With first files saved at 10:00 and
							// 09:00, the 09:00 collection is chosen.
							if (searchForDeleted && !obsoled ||
								!searchForDeleted && obsoled ||
								archiveLastUsed >= minDispatchTime)
								break;

							minDispatchTime = archiveLastUsed;
							ans = onlyFirstCached;
							break;
						}
					}
				}
			}

			return ans;
		}

		[SuppressMessage("ReSharper", "LoopCanBeConvertedToQuery")]
		private static bool GetFirstAvailableAndRemove(IArchiveNodeCollection first, bool searchForDeleted, List<IStorageDrive> drives, out FileRecord end, out IStorageDrive archiveAvailabilityInformation)
		{
			end = null;
			archiveAvailabilityInformation = null;
			lock (first.Content())
			{
				// Finds the same first eligible child as the scan did, checked again under the
				// lock because the collection may have changed.
				foreach (var current in first.Children())
				{
					if (!FileFilter.IsFileWritingOrWaitingDeletion(current) && FileFilter.IsFileFromStorageDrive(current, drives))
					{
						var utcNow = DateTime.UtcNow;
						bool obsoled = IsObsoled(current.File.FileHeader.LastSaved.TimeUtc(), utcNow, first.Owner());
						if (searchForDeleted && !obsoled ||
							!searchForDeleted && obsoled)
							return false;

						// The file's DriveId must match one of the given drives; otherwise the
						// file stays in its collection.
						var archiveDescription = drives.FirstOrDefault((drive) => drive.StorageDriveInfo().DriveId == current.File.FileInitializer.DriveId);
						if (archiveDescription == null)
							return false;

						// Removing the child keeps later searches from picking the same file
						// again.
						first.RemoveChild(current);
						end = current;
						archiveAvailabilityInformation = archiveDescription;
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Checks whether the archive has obsoled or not.
		/// </summary>
		/// <param name="archiveLastUsed"> A date the archive was last used at. </param>
		/// <param name="utcNow"> A datetime value to check an archive to. </param>
		/// <param name="aspInstance"> The retention policy. </param>
		private static bool IsObsoled(DateTime archiveLastUsed, DateTime utcNow, RetentionPolicy aspInstance)
		{
			// A file is obsolete only if the policy's days are above zero and its age strictly
			// exceeds them. With 30 days and a save 31 days ago, it is obsolete. With 0 days it is
			// never obsolete, so it is only taken in the second pass.
			double archiveRetention = aspInstance.MinArchiveDeepnessInDays;

			return archiveRetention > 0 && (utcNow - archiveLastUsed).TotalDays > archiveRetention;
		}

		/// <summary>
		/// Length is captured at selection so that removal subtracts exactly what was added.
		/// </summary>
		private class PendingDelete
		{
			public FileRecord File;
			public long Length;
			public IStorageDrive Drive;
		}
	}
}
