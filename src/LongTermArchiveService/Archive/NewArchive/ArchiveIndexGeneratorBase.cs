/*
 * Keeps one drive's archive indexes in step with its files: additions and deletions are queued
 * with a timestamp, and ProcessPendingFiles later turns them into new index files, edits or
 * removes existing indexes, merges small indexes into bigger ones and finally deletes the
 * superseded index files. The queues, the file-to-index map and the merge candidates are shared by
 * callers and the processing pass, so every change to them happens under ObjLocker. Slow work such
 * as reading links, saving and deleting index files mostly runs between short locked sections.
 * Subclasses supply how an index is saved and how processing stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Domain.Logging;
using LongTermArchiveService.Archive.Archiving.Helpers;

namespace LongTermArchiveService.Archive.NewArchive {
	[KostilBigFileTestIgnore]
	abstract class ArchiveIndexGeneratorBase : IArchiveIndexGenerator {
		#region private fields

		/// <summary>
		/// Guards the pending queues, the file-to-index map in ArchiveIndexesHolder and the merge
		/// state; Monitor locks are reentrant, so a locked method may call another locked one on
		/// the same thread.
		/// </summary>
		protected readonly object ObjLocker = new object();

		protected readonly IStorageDrive StorageDrive;
		protected readonly IFilesKeeper FilesKeeper;

		// все файлы и индексы этого диска
		protected readonly ArchiveIndexesHolder ArchiveIndexesHolder;
		private readonly IndexMerging _indexMerging;
		private readonly ICacheManager _cacheManager;
		private readonly PendingElements _pendingElements;
		/// <summary>
		/// Files taken by the current pass for indexing; DeleteFileAsync looks here to defer a
		/// deletion instead of destroying a file that is being written into an index.
		/// </summary>
		private readonly List<ValueWithTime<FileWithPtr>> _processingFiles = new List<ValueWithTime<FileWithPtr>>();
		/// <summary>
		/// Deletions deferred while their file was in _processingFiles; replayed and cleared at the
		/// end of the indexing step.
		/// </summary>
		private readonly List<FileWithPtr> _deletedWhileProcessing = new List<FileWithPtr>();
		private readonly FilesGrouppingByDeepness _filesGrouppingByDeepness;
		/// <summary>
		/// Start of the throttling window in ProcessPendingFiles; set at construction, so the first
		/// timed pass waits a full CheckIntervalMs.
		/// </summary>
		private DateTime _lastProcessTime = DateTime.UtcNow;

		#endregion

		#region public constructors

		protected ArchiveIndexGeneratorBase(
			IStorageDrive storageDrive,
			ArchiveIndexesHolder archiveIndexesHolder,
			IFilesKeeper filesKeeper,
			ICacheManager cacheManager,
			FilesGrouppingByDeepness filesGrouppingByDeepness) {
			if (storageDrive == null)
				throw new ArgumentNullException("storageDrive");

			if (archiveIndexesHolder == null)
				throw new ArgumentNullException("archiveIndexesHolder");

			if (filesKeeper == null)
				throw new ArgumentNullException("filesKeeper");

			if (cacheManager == null)
				throw new ArgumentNullException("cacheManager");

			if (filesGrouppingByDeepness == null)
				throw new ArgumentNullException("filesGrouppingByDeepness");

			FilesKeeper = filesKeeper;
			StorageDrive = storageDrive;
			ArchiveIndexesHolder = archiveIndexesHolder;
            _cacheManager = cacheManager;

			_pendingElements = new PendingElements();

			_filesGrouppingByDeepness = filesGrouppingByDeepness;
			_indexMerging = new IndexMerging(_filesGrouppingByDeepness);
		}

		#endregion

		#region public methods

		/// <summary>
		/// Looks the file up in the file-to-index map and returns the initializer of the first
		/// index listed for it; false if the file is unmapped or its list is empty.
		/// </summary>
		public bool TryGetIndexInitializer(IFileInitializer fileInitializer, out IndexInitializer result) {
			lock (ObjLocker) {
				var log = new DelayLog(1500);
				log.Start();

				result = default(IndexInitializer);

				ArchiveIndexesList indexes;
				if (!ArchiveIndexesHolder.FileToIndexMap.TryGetValue(fileInitializer, out indexes)) {
					log.Stop("TryGetIndexInitializer return false 1");
					return false;
				}

				if (indexes.Count < 1) {
					log.Stop("TryGetIndexInitializer return false 2");
					return false;
				}

				result = ArchiveIndexesHolder.GetIndex(indexes.First).IndexInitializer;
				log.Stop("TryGetIndexInitializer return true");

				return true;
			}
		}

		/// <summary>
		/// Only queues the file with the current UTC time; it is indexed by a later
		/// ProcessPendingFiles once it is older than WaitFileClosingMs, or at once on an immediate
		/// pass. In read-only mode the call does nothing.
		/// </summary>
		public void AddFileAsync(FileWithPtr file) {
			if (StorageDrive.ReadonlyMode) {
				return;
			}

			lock (ObjLocker) {
				var log = new DelayLog(1500);
				log.Start();
				_pendingElements.AdditionFiles.Add(new ValueWithTime<FileWithPtr>(file, DateTime.UtcNow));
				log.Stop("AddFileToIndex");
			}
		}

		/// <summary>
		/// If the file is still queued for addition, it is dequeued and destroyed right away, so no
		/// index is written for it; while a pass is indexing it, this is done after that pass.
		/// Otherwise it is queued for deletion from the indexes that hold it.
		/// </summary>
		public void DeleteFileAsync(FileWithPtr file) {
			if (StorageDrive.ReadonlyMode) {
				return;
			}

			var log = new DelayLog(1500);
			log.Start();

			lock (ObjLocker) {
				log.Stop("Lock on DelFileFromIndex");
				log.Start();
				// Matches by pointer, so a second queued entry for the same pointer would not be
				// found by this search.
				var addFileWithTime = _pendingElements.AdditionFiles.Find(fileWithTime => fileWithTime.Value.IntPtr.Equals(file.IntPtr));
				
				log.Stop($"_waitingAddingFiles.Find size = {_pendingElements.AdditionFiles.Count}");
				if (addFileWithTime != null) {
					if (_processingFiles.Contains(addFileWithTime)) {
						_deletedWhileProcessing.Add(file);
						return;
					}
					log.Start();
					_pendingElements.AdditionFiles.Remove(addFileWithTime);
					log.Stop("_waitingAddingFiles.Remove");
					log.Start();
					File.DestroyFile(file.IntPtr);
					log.Stop("File.DestroyFile");
					return;
				}

				log.Start();

				_pendingElements.DeletionFiles.Add(new ValueWithTime<FileWithPtr>(file, DateTime.UtcNow));

				log.Stop("_waitingDeletingFiles.Add");
			}
		}

		public event Action<FileWithPtr, FileLinks> FileWasIndexed;

		/// <summary>
		/// Event handlers run before the lock is taken, so they are called without holding
		/// ObjLocker. fileLinkses must be parallel to filesWithTime: entry i belongs to file i.
		/// </summary>
		public void AfterSuccessSavedIndex(List<ValueWithTime<FileWithPtr>> filesWithTime, List<FileLinks> fileLinkses, ArchiveIndex index) {
			
			for (var i = 0; i < filesWithTime.Count; i++) {
				FileWithPtr file = filesWithTime[i].Value;         
				RaiseFileWasIndexed(file, fileLinkses[i]);
			}

			lock (ObjLocker) {
				var log = new DelayLog(1500);
				log.Start();

				// Makes the new index a merge candidate right away.
				_indexMerging.AddIndex(index);

				foreach (var fileWithTime in filesWithTime) {
					// Removing the entries from the addition queue marks these files as indexed;
					// files not passed here stay queued and are retried on the next pass.
					_pendingElements.AdditionFiles.Remove(fileWithTime);
					ConnectIndexWithFile(fileWithTime.Value.File.FileInitializer, index);
				}

				log.Stop("CreateNewIndexFromAddedFiles");
			}
		}

		public abstract bool TerminateAndWait(int waitMs);

		public abstract bool TrySaveArchiveIndex(ArchiveIndex index, FileLinks[] fileLinkses);

		/// <summary>
		/// Makes every index already known to the holder a merge candidate, typically right after
		/// loading. The HashSet drops repeated entries, and the set is built in one locked section
		/// before the merger is fed in a second one.
		/// </summary>
		public void StartMergeIndex() {
			if (StorageDrive.ReadonlyMode) {
				return;
			}

			var indexes = new HashSet<ArchiveIndex>();

			lock (ObjLocker) {
				var log = new DelayLog(1500);
				log.Start();
				
				foreach (var index in ArchiveIndexesHolder.ArchiveIndexes) {
					indexes.Add(index);
				}

				log.Stop("StartMergeIndex step 1");
			}

			lock (ObjLocker) {
				var log = new DelayLog(1500);
				log.Start();

				foreach (var index in indexes) {
					_indexMerging.AddIndex(index);
				}

				log.Stop("StartMergeIndex step 2");
			}
		}

		#endregion

		#region protected methods

		/// <summary>
		/// One pass: take due additions and all deletions, write new indexes grouped by deepness,
		/// apply deletions, run one merge step per merger, then remove old index files. Without
		/// processImmediately it runs only when more than CheckIntervalMs has passed since the last
		/// pass; an immediate pass also takes every queued addition regardless of its age.
		/// </summary>
		protected void ProcessPendingFiles(bool processImmediately = false)
		{
			if ((Math.Abs(DateTime.UtcNow.Subtract(_lastProcessTime).TotalMilliseconds) > ArchiveIndexGeneratorConstants.CheckIntervalMs) || processImmediately)
			{
				_lastProcessTime = DateTime.UtcNow;
				List<ValueWithTime<FileWithPtr>> addedFiles, deletedFiles;
				lock (ObjLocker)
				{
					var log = new DelayLog(1500);
					log.Start();

					addedFiles = GetFilesForNewIndex(processImmediately);
					deletedFiles = GetFilesForDelete();
					// Marking files as in progress before the lock is released lets
					// DeleteFileAsync see them during the slow CreateIndex calls.
					_processingFiles.AddRange(addedFiles);

					log.Stop("ProcessArchiveIndexes step 1");
				}

				if (addedFiles.Count > 0)
				{
					try
					{
						// Files are split so that each new index holds files of one deepness group
						// only.
						List<List<ValueWithTime<FileWithPtr>>> filesByDeepness = GroupFilesByDeepness(addedFiles);
						foreach (List<ValueWithTime<FileWithPtr>> oneGroup in filesByDeepness)
						{
							CreateIndex(oneGroup);
						}
					}
					finally
					{
						// Deletions that came while the pass indexed their files are made now, the
						// usual way: a file left unindexed is destroyed, an indexed one is queued.
						lock (ObjLocker)
						{
							_processingFiles.Clear();
							foreach (var file in _deletedWhileProcessing)
								DeleteFileAsync(file);
							_deletedWhileProcessing.Clear();
						}
					}
				}

				if (deletedFiles.Count > 0)
				{
					// Runs after indexing, so a file added and then queued for deletion during
					// this pass is already in an index and is found there.
					DeleteFiles(deletedFiles);
				}

				lock (ObjLocker)
				{
					var log = new DelayLog(1500);
					log.Start();

					// Each merger gets at most one merge per pass; big merges spread over several
					// passes.
					foreach (var merger in _indexMerging.GetArchiveIndexMergers())
						MergeSmallIndexesToBigIndex(merger);

					log.Stop("ProcessArchiveIndexes step 2");
				}

				ProcessWaitingDeletingIndexes();
			}
		}

		#endregion

		#region private methods

		/// <summary>
		/// Creates one bucket per group, places each file by GetGroupIndex, and returns only the
		/// non-empty buckets, in group order. GetGroupIndex must stay below GroupsCount or the
		/// array access throws.
		/// </summary>
		private List<List<ValueWithTime<FileWithPtr>>> GroupFilesByDeepness(List<ValueWithTime<FileWithPtr>> addedFiles) {
			var filesByDeepness = new List<ValueWithTime<FileWithPtr>>[_filesGrouppingByDeepness.GroupsCount];
			for (var i = 0; i < filesByDeepness.Length; i++)
				filesByDeepness[i] = new List<ValueWithTime<FileWithPtr>>();

			foreach (var addedFile in addedFiles) {
				int groupIndex = _filesGrouppingByDeepness.GetGroupIndex(addedFile.Value.File);
				filesByDeepness[groupIndex].Add(addedFile);
			}

			return filesByDeepness.Where(oneGroup => oneGroup.Count > 0).ToList();
		}

		private void RaiseFileWasIndexed(FileWithPtr file, FileLinks cachedFileLinks) {
			var handler = FileWasIndexed;
			if (handler != null)
				handler(file, cachedFileLinks);
		}

		/// <summary>
		/// Copies the deletion queue under the lock and deletes files outside it. An index file is
		/// removed only after it has waited more than 5000 seconds and the drive reports success;
		/// for example one queued 3600 seconds ago is skipped and checked again on a later pass.
		/// Only entries deleted from the drive leave the queue and the holder's index list.
		/// </summary>
		private void ProcessWaitingDeletingIndexes() {
			var indexesWithTimeForDelete = new List<ValueWithTime<ArchiveIndex>>();
			var log = new DelayLog(1500);

			lock (ObjLocker) {
				log.Start();
				indexesWithTimeForDelete.AddRange(_pendingElements.DeletionIndexes);
				log.Stop("ProcessWaitingDeletingIndexes step 1");
			}

			if (indexesWithTimeForDelete.Count > 0) {
				var successIndexesForDelete = new List<ValueWithTime<ArchiveIndex>>();

				foreach (var index in indexesWithTimeForDelete) {
					if ((Math.Abs(index.Time.Subtract(DateTime.UtcNow).TotalSeconds) > 5000) && StorageDrive.TryDeleteArchiveIndex(index.Value.IndexInitializer)) {
						successIndexesForDelete.Add(index);
					}
				}

				lock (ObjLocker) {
					log.Start();

					foreach (var index in successIndexesForDelete) {
						ArchiveIndexesHolder.ArchiveIndexes.Remove(index.Value);
						_pendingElements.DeletionIndexes.Remove(index);
					}

					log.Stop("ProcessWaitingDeletingIndexes step 2");
				}
			}
		}

		/// <summary>
		/// Asks the merger for a big index plus the small ones it replaces, makes sure the links of
		/// all their files are in memory, and saves the big index. Only on success are files
		/// remapped from the small indexes to the big one and the small ones queued for delayed
		/// deletion; if loading links or saving fails, the small indexes stay as they are and
		/// remain candidates.
		/// </summary>
		private void MergeSmallIndexesToBigIndex(IArchiveIndexMerger archiveIndexMerger) {
			ArchiveIndex bigArchiveIndex;
			List<ArchiveIndex> mergedLittleIndex;
		    FileLinks[] fileLinkses;
		    var log = new DelayLog(1500);

			lock (ObjLocker) {
				log.Start();

				if (!archiveIndexMerger.TryMergeNextIndex(out bigArchiveIndex, out mergedLittleIndex)) {
					log.Stop("MergeToBigIndex return 1");
					return;
				}

				if (!LoadFileLinks(mergedLittleIndex)) {
					log.Stop("MergeToBigIndex return 2");
					return;
				}		

				log.Stop("MergeToBigIndex");
			}

		    // Links are collected outside the lock; a file whose links are no longer cached gives
		    // a null entry.
		    fileLinkses = new FileLinks[bigArchiveIndex.Files.Length];
		    for (var i = 0; i < bigArchiveIndex.Files.Length; i++)
		    {
                fileLinkses[i] = FilesKeeper.TryGetFileLinks(bigArchiveIndex.Files[i]);
		    }

		    if (TrySaveArchiveIndex(bigArchiveIndex, fileLinkses)) {
				lock (ObjLocker) {
					log.Start();

					foreach (var pointer in bigArchiveIndex.Files) {
						var file = File.GetFile(pointer);
						ConnectIndexWithFile(file.FileInitializer, bigArchiveIndex);

						foreach (var index in mergedLittleIndex) {
							DisconnectIndexWithFile(file.FileInitializer, index);
						}
					}

					foreach (var index in mergedLittleIndex) {
						_pendingElements.DeletionIndexes.Add(new ValueWithTime<ArchiveIndex>(index, DateTime.UtcNow));
						archiveIndexMerger.Remove(index);
					}

					log.Stop("MergeToBigIndex step 3");
				}
			}
		}

		/// <summary>
		/// For every small index that has at least one file without cached links, rereads the index
		/// file from disk and stores the parsed links against the pointers of this index, matched
		/// by file equality, also adding them to the cache. Any failure logs and returns false at
		/// once; links already restored for earlier indexes stay set.
		/// </summary>
		private bool LoadFileLinks(IEnumerable<ArchiveIndex> mergedLittleIndex) {
		    var indexesWithNullLinks = new List<ArchiveIndex>();
		    foreach (var archiveIndex in mergedLittleIndex)
		    {
                if (archiveIndex.Files.Any(filePtr => FilesKeeper.TryGetFileLinks(filePtr) == null))
                    indexesWithNullLinks.Add(archiveIndex);
            }

            foreach (var archiveIndex in indexesWithNullLinks) {
				ArchiveIndex index = null;
				try {
					using (var stream = StorageDrive.CreateReadStream(archiveIndex.IndexInitializer)) {
						var bytes = stream.Read((int) stream.Length);

					    FileLinks[] fileLinkses;

					    // Parsing yields its own file pointers, parallel to fileLinkses; these are
					    // destroyed in the finally block below once their links have been copied.
					    BytesConvertingUtils.ParseArchiveIndexesAndRepairIfNeeded(bytes, 0, StorageDrive.StorageDriveInfo.DriveId, out index, out fileLinkses);

					    for (var i = 0; i < index.Files.Length; i++) {
							var loadedFile = File.GetFile(index.Files[i]);
							var searchIndex = Array.FindIndex(archiveIndex.Files, filePtr => File.GetFile(filePtr).Equals(loadedFile));

							if (searchIndex >= 0) {
								var indexFilePtr = archiveIndex.Files[searchIndex];

                                FilesKeeper.SetFileLinks(indexFilePtr, fileLinkses[i]);
								_cacheManager.AddFile(new FileWithPtr(loadedFile, indexFilePtr), fileLinkses[i]);
							}
						}
					}
				}
				catch (Exception exception) {
					ArchiveLogger.ErrorLog.LogInfoException(exception, "Could not load an index from a hard disk.");
					return false;
				}
				finally {
					if (index != null) {
						foreach (var file in index.Files) {
							File.DestroyFile(file);
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Selects queued additions older than WaitFileClosingMs, or all of them when
		/// saveImmediately is set. The selected entries stay in the queue until
		/// AfterSuccessSavedIndex removes them.
		/// </summary>
		private List<ValueWithTime<FileWithPtr>> GetFilesForNewIndex(bool saveImmediately) {
			var files = new List<ValueWithTime<FileWithPtr>>();

			foreach (var file in _pendingElements.AdditionFiles) {
				if ((Math.Abs(DateTime.UtcNow.Subtract(file.Time).TotalMilliseconds) > ArchiveIndexGeneratorConstants.WaitFileClosingMs) | saveImmediately)
					files.Add(file);
			}

			return files;
		}

		/// <summary>
		/// Returns a copy, so DeleteFiles can remove entries from the real queue while walking it.
		/// </summary>
		private List<ValueWithTime<FileWithPtr>> GetFilesForDelete() {
			return _pendingElements.DeletionFiles.ToList();
		}

		/// <summary>
		/// Files whose links are no longer in FilesKeeper are left out and counted; they stay in
		/// the addition queue. The remaining files form one new index with a fresh Guid in the
		/// Guid.Empty folder, and only a successful save records it.
		/// </summary>
		private void CreateIndex(List<ValueWithTime<FileWithPtr>> addedFiles) {
			if (addedFiles.Count > 0) {
				var successFiles = new List<ValueWithTime<FileWithPtr>>(addedFiles.Count);
				var successPointers = new List<nint>(addedFiles.Count);
				var successFileLinks = new List<FileLinks>(addedFiles.Count);

				var cntDelFileLinks = 0;
				foreach (var file in addedFiles) {
					var pointer = file.Value.IntPtr;

					var fileLink = FilesKeeper.TryGetFileLinks(pointer);
					if (fileLink != null) {
						successFiles.Add(file);
						successPointers.Add(pointer);
						successFileLinks.Add(fileLink);						
					}
					else
						cntDelFileLinks++;
				}

				if (cntDelFileLinks > 0) {
					var message = $"cnt null fileLinks = {cntDelFileLinks}/{addedFiles.Count}";
					ArchiveLogger.ErrorLog.LogInfo(message);
				}

				// если уже удалили какие-либо файлы из списка на создаваемом индексе, то у нас могло получиться 0 линков
				var indexInitializer = new IndexInitializer(Guid.NewGuid(), Guid.Empty);
                var index = new ArchiveIndex(indexInitializer, successPointers.ToArray());

				if (TrySaveArchiveIndex(index, successFileLinks.ToArray())) {
					AfterSuccessSavedIndex(successFiles, successFileLinks, index);
				}
				else {
					// Nothing is removed from the addition queue here, so the same files are tried
					// again on the next pass.
					ArchiveLogger.ErrorLog.LogInfo("CreateNewIndexFromAddedFiles zero filelinks");
				}
			}
		}

		/// <summary>
		/// For each file, removes its entry from every index listed for it, drops the file from the
		/// map, deletes its folder on the drive when no mapped file is left there, and destroys the
		/// pointer. Indexes left empty stop being merge candidates and are queued for delayed
		/// deletion. A file absent from the map is only removed from the deletion queue.
		/// </summary>
		private void DeleteFiles(ICollection<ValueWithTime<FileWithPtr>> deletingFiles) {
			if (deletingFiles.Count > 0) {
				var indexForDelete = new List<ArchiveIndex>();

				lock (ObjLocker) {
					var log = new DelayLog(1500);
					log.Start();

					double sumOfIndexLength = 0;
					var cntIndexes = 0;
					foreach (var file in deletingFiles) {
						var fileToFind = file.Value.File.FileInitializer;
						ArchiveIndexesList searchedIndexes;
						if (ArchiveIndexesHolder.FileToIndexMap.TryGetValue(fileToFind, out searchedIndexes)) {
							foreach (var indexGuid in searchedIndexes) {
								var index = ArchiveIndexesHolder.GetIndex(indexGuid);
								sumOfIndexLength += index.Files.Length;
								cntIndexes++;

								// Entries are compared by the file they point to, not by pointer,
								// since an index holds its own pointer for the file.
								var searchIndex = Array.FindIndex(index.Files, filePtr => File.GetFile(filePtr).Equals(File.GetFile(file.Value.IntPtr)));

								if (searchIndex >= 0) {
									index.RemoveFileAt(searchIndex);
									if (index.Files.Length == 0) {
										indexForDelete.Add(index);
									}
								}
							}
				
							ArchiveIndexesHolder.FileToIndexMap.TryDeleteValue(fileToFind);

							var fCount = ArchiveIndexesHolder.FileToIndexMap.FilesCount(fileToFind.Description, fileToFind.FolderId);
							if (fCount == 0) {
								StorageDrive.TryDeleteOldFolder(fileToFind.Description, fileToFind.FolderId);
							}

							File.DestroyFile(file.Value.IntPtr);
						}

						_pendingElements.DeletionFiles.Remove(file);
					}

					foreach (var indexForDeleteItem in indexForDelete) {
						_indexMerging.RemoveIndex(indexForDeleteItem);
					}

					if (indexForDelete.Count > 0) {
						foreach (var indexForDeleteItem in indexForDelete) {
							_pendingElements.DeletionIndexes.Add(new ValueWithTime<ArchiveIndex>(indexForDeleteItem, DateTime.UtcNow));
						}
					}

					// The average is the mean length of the indexes visited before removal; for
					// example indexes of 10 and 4 files give 7.
					log.Stop($"DeleteOldIndexesForDeletedFiles filesForDelete={deletingFiles.Count}, avgIndexSize={(cntIndexes == 0 ? 0 : (sumOfIndexLength / cntIndexes))}");
				}
			}
		}

		/// <summary>
		/// Removes every occurrence of the index from the file's list, and drops the map entry when
		/// the list becomes empty.
		/// </summary>
		private void DisconnectIndexWithFile(IFileInitializer fileInitializer, ArchiveIndex index) {
			ArchiveIndexesList indexes;
			if (!ArchiveIndexesHolder.FileToIndexMap.TryGetValue(fileInitializer, out indexes))
				return;

			while (indexes.Contains(index))
				indexes.Remove(index);

			if (indexes.Count == 0) {
				ArchiveIndexesHolder.FileToIndexMap.TryDeleteValue(fileInitializer);
			}
			else {
				ArchiveIndexesHolder.FileToIndexMap.SetValue(fileInitializer, indexes);
			}
		}

		/// <summary>
		/// Appends without checking for an existing entry, and adds the index to the holder's list
		/// only once.
		/// </summary>
		private void ConnectIndexWithFile(IFileInitializer fileInitializer, ArchiveIndex index) {
			ArchiveIndexesList indexes;
			if (!ArchiveIndexesHolder.FileToIndexMap.TryGetValue(fileInitializer, out indexes))
				indexes = new ArchiveIndexesList();

			indexes.Add(index);
			ArchiveIndexesHolder.FileToIndexMap.SetValue(fileInitializer, indexes);

			if (!ArchiveIndexesHolder.ArchiveIndexes.Contains(index)) {
				ArchiveIndexesHolder.ArchiveIndexes.Add(index);
			}
		}

		#endregion
	}
}
