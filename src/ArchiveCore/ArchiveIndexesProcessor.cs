using System;
using System.Linq;
using System.Collections.Generic;

namespace ArchiveCore
{
	[Indexed]
	internal abstract class ArchiveIndexesProcessor : ArchiveIndexGenerator
	{
		protected readonly Object indexLock = new Object();
		protected readonly IStorageDrive storageDrive;
		protected readonly HandleCloser filesKeeper;
		protected readonly IArchiveIndexesHolder archiveIndexesHolder;
		private readonly IndexGroupCollection _archiveIndexGrouppingHolder;
		private readonly ErasureHandlerBase _cacheManager;
		private readonly WaitingQueues _waitingQueues;
		private readonly FileDepthGrouper _filesGrouppingByDeepness;
		private DateTime _lastTimeOfProcessArchiveIndexes = DateTime.UtcNow;

		private event Action<FileRecord, ErasePlan> HashWasCalculated;

		protected ArchiveIndexesProcessor(IStorageDrive storageDrive, IArchiveIndexesHolder archiveIndexesHolder, HandleCloser filesKeeper, 
					ErasureHandlerBase cacheManager, FileDepthGrouper filesGrouppingByDeepness)
		{
			if (storageDrive == null) throw new ArgumentNullException("storageDrive");
			if (archiveIndexesHolder == null) throw new ArgumentNullException("archiveIndexesHolder");
			if (filesKeeper == null) throw new ArgumentNullException("filesKeeper");
			if (cacheManager == null) throw new ArgumentNullException("cacheManager");
			if (filesGrouppingByDeepness == null) throw new ArgumentNullException("filesGrouppingByDeepness");
			this.filesKeeper = filesKeeper;
			this.storageDrive = storageDrive;
			this.archiveIndexesHolder = archiveIndexesHolder;
			_cacheManager = cacheManager;
			_waitingQueues = new WaitingQueues();
			_filesGrouppingByDeepness = filesGrouppingByDeepness;
			_archiveIndexGrouppingHolder = new IndexGroupCollection(_filesGrouppingByDeepness);
		}

		public abstract bool CanGroupAtDepth(int deepness);

		public abstract bool TryCreateIndex(ArchiveIndex index, ErasePlan[] hashLinks);

		public void AddIndexChangedHandler(Action<FileRecord, ErasePlan> handler)
		{
			HashWasCalculated += handler;
		}

		public void RemoveIndexChangedHandler(Action<FileRecord, ErasePlan> handler)
		{
			HashWasCalculated -= handler;
		}

		public bool TryGetIndexInitializer(ArchiveEntry fileEntry, out ArchiveId index)
		{
			lock (indexLock)
			{
#if TRACE
				TraceLog performanceStopwatch = new TraceLog(1500);
				performanceStopwatch.AddStartPoint("");
#endif
				index = default(ArchiveId);
				IndexInitializer indexInitializer;

				if (!archiveIndexesHolder.IndexInitializers.TryGetIndexInitializer(fileEntry, out indexInitializer))
				{
#if TRACE
					performanceStopwatch.AddCheckPoint("TryGetIndexInitializer return false 1");
#endif
					return false;
				}
				if (indexInitializer.Count() < 1)
				{
#if TRACE
					performanceStopwatch.AddCheckPoint("TryGetIndexInitializer return false 2");
#endif
					return false;
				}
				index = archiveIndexesHolder.GetIndexById(indexInitializer.First()).IndexClusterId;
#if TRACE
				performanceStopwatch.AddCheckPoint("TryGetIndexInitializer return true");
#endif
				return true; 
			}
		}

		public void StartMergeIndex()
		{
			if (storageDrive.IsReadOnly())
			{
				return;
			}
			HashSet<ArchiveIndex> indexes = new HashSet<ArchiveIndex>();
			lock (indexLock)
			{
#if TRACE
				TraceLog performanceStopwatch = new TraceLog(1500);
				performanceStopwatch.AddStartPoint("");
#endif
				foreach(var index in archiveIndexesHolder.AllIndexThumps)
				{
					indexes.Add(index);
				}
#if TRACE
				performanceStopwatch.AddCheckPoint("StartMergeIndex step 1");
#endif
			}
			lock (indexLock)
			{
#if TRACE
				TraceLog performanceStopwatch = new TraceLog(1500);
				performanceStopwatch.AddStartPoint("");
#endif
				foreach(var index in indexes)
				{
					_archiveIndexGrouppingHolder.AddIndex(index);
				}
#if TRACE
				performanceStopwatch.AddCheckPoint("StartMergeIndex step 2");
#endif
			}
		}

		public void AddFileToIndex(FileRecord fileLink)
		{
			if (storageDrive.IsReadOnly())
			{
				return;
			}
			lock (indexLock)
			{
#if TRACE
				TraceLog performanceStopwatch = new TraceLog(1500);
				performanceStopwatch.AddStartPoint("");
#endif
				_waitingQueues.WaitingAddingFiles.Add(new DatedItem<FileRecord>(fileLink, DateTime.UtcNow));
#if TRACE
				performanceStopwatch.AddCheckPoint("AddFileToIndex");
#endif
			}
		}

		public void DelFileFromIndex(FileRecord fileLink)
		{
			if (storageDrive.IsReadOnly())
			{
				return;
			}
#if TRACE
			TraceLog performanceStopwatch = new TraceLog(1500);
			performanceStopwatch.AddStartPoint("");
#endif
			lock (indexLock)
			{
#if TRACE
				performanceStopwatch.AddCheckPoint("Lock on DelFileFromIndex");
				performanceStopwatch.AddStartPoint("");
#endif
				DatedItem<FileRecord> fileWithTime = _waitingQueues.WaitingAddingFiles.Find(delegate (DatedItem<FileRecord> fileWithTimeInLoop) { return fileWithTimeInLoop.Item.FilePtr.Equals(fileLink.FilePtr); });
#if TRACE
				performanceStopwatch.AddCheckPoint($"_waitingAddingFiles.Find size = {_waitingQueues.WaitingAddingFiles.Count}");
#endif
				if (fileWithTime != null)
				{
#if TRACE
					performanceStopwatch.AddStartPoint("");
#endif
					_waitingQueues.WaitingAddingFiles.Remove(fileWithTime);
#if TRACE
					performanceStopwatch.AddCheckPoint("_waitingAddingFiles.Remove");
					performanceStopwatch.AddStartPoint("");
#endif
					FileHandle.DestroyFile(fileLink.FilePtr);
#if TRACE
					performanceStopwatch.AddCheckPoint("File.DestroyFile");
#endif
					return;
				}
#if TRACE
				performanceStopwatch.AddStartPoint("");
#endif
				_waitingQueues.WaitingDeletingFiles.Add(new DatedItem<FileRecord>(fileLink, DateTime.UtcNow));
#if TRACE
				performanceStopwatch.AddCheckPoint("_waitingDeletingFiles.Add");
#endif
			}
		}

		public void CreateNewIndexFromAddedFiles(List<DatedItem<FileRecord>> indexedFiles, List<ErasePlan> hashLinks, ArchiveIndex index)
		{
			for (int i = 0; i < indexedFiles.Count; i++)
			{
				FileRecord fileLink = indexedFiles[i].Item;
				OnHashWasCalculated(fileLink, hashLinks[i]);
			}
			lock (indexLock)
			{
#if TRACE
				TraceLog performanceStopwatch = new TraceLog(1500);
				performanceStopwatch.AddStartPoint("");
#endif
				_archiveIndexGrouppingHolder.AddIndex(index);
				foreach (var indexedFile in indexedFiles)
				{
					_waitingQueues.WaitingAddingFiles.Remove(indexedFile);
					AddIndexRecordToFileInitializer((ArchiveEntry)indexedFile.Item.LongFileInitializer.FileInitializer, index);
				}
#if TRACE
				performanceStopwatch.AddCheckPoint("CreateNewIndexFromAddedFiles");
#endif
			}
		}

		protected void ProcessArchiveIndexes(Boolean alwaysMergeRemainingWaitingFiles = false)
		{
			if (Math.Abs(DateTime.UtcNow.Subtract(_lastTimeOfProcessArchiveIndexes).TotalMilliseconds) <= 30000 && !alwaysMergeRemainingWaitingFiles)
			{
				return;
			}
			_lastTimeOfProcessArchiveIndexes = DateTime.UtcNow;
			List<DatedItem<FileRecord>> currentWaitingFiles;
			List<DatedItem<FileRecord>> currentWaitingDeletingFiles;

			lock (indexLock)
			{
#if TRACE
				TraceLog performanceStopwatch = new TraceLog(1500);
				performanceStopwatch.AddStartPoint("");
#endif
				currentWaitingFiles = GetCurrentWaitingFilesList(alwaysMergeRemainingWaitingFiles);
				currentWaitingDeletingFiles = GetCurrentWaitingDeletingFilesList();
#if TRACE
				performanceStopwatch.AddCheckPoint("ProcessArchiveIndexes step 1");
#endif
			}

			if (currentWaitingFiles.Count > 0)
			{
				var waitingFilesGroupedByFileDirectoryDeepness = GroupWaitingFilesByOneDeepnessOnly(currentWaitingFiles);
				foreach (var oneGroup in waitingFilesGroupedByFileDirectoryDeepness)
				{
					CreateNewIndexFromWaitingFiles(oneGroup);
				}
			}
			if (currentWaitingDeletingFiles.Count > 0)
			{
				ProcessWaitingDeletingFiles(currentWaitingDeletingFiles);
			}

			lock (indexLock)
			{
#if TRACE
				TraceLog performanceStopwatch = new TraceLog(1500);
				performanceStopwatch.AddStartPoint("");
#endif
				foreach (IndexGroup indexThump in _archiveIndexGrouppingHolder.GetIndexesForProcessing())
				{
					MergeToBigIndex(indexThump);
				}
#if TRACE
				performanceStopwatch.AddCheckPoint("ProcessArchiveIndexes step 2");
#endif
			}
			ProcessWaitingDeletingIndexes();
		}
		private List<List<DatedItem<FileRecord>>> GroupWaitingFilesByOneDeepnessOnly(List<DatedItem<FileRecord>> currentWaitingFiles)
		{
			var waitingFilesGroupedByFileDirectoryDeepness = new List<DatedItem<FileRecord>>[_filesGrouppingByDeepness.GetNumberOfDeepness()];
			for (int i = 0; i < waitingFilesGroupedByFileDirectoryDeepness.Length; i++)
			{
				waitingFilesGroupedByFileDirectoryDeepness[i] = new List<DatedItem<FileRecord>>();
			}
			foreach (var fileWithTime in currentWaitingFiles)
			{
				Int32 deepness = _filesGrouppingByDeepness.GetDeepness(fileWithTime.Item.LongFileInitializer);
				waitingFilesGroupedByFileDirectoryDeepness[deepness].Add(fileWithTime);
			}
			return waitingFilesGroupedByFileDirectoryDeepness.Where(oneGroup => oneGroup.Count > 0).ToList();
		}
		private void OnHashWasCalculated(FileRecord fileLink, ErasePlan indexLink)
		{
			if(HashWasCalculated != null)
			{
				HashWasCalculated(fileLink, indexLink);
			}
		}
		private void ProcessWaitingDeletingIndexes()
		{
			List<DatedItem<ArchiveIndex>> currentWaitingDeletingIndexes = new List<DatedItem<ArchiveIndex>>();
#if TRACE
			TraceLog performanceStopwatch = new TraceLog(1500);
#endif
			lock (indexLock)
			{
#if TRACE
				performanceStopwatch.AddStartPoint("");
#endif
				currentWaitingDeletingIndexes.AddRange(_waitingQueues.WaitingDeletingIndexes);
#if TRACE
				performanceStopwatch.AddCheckPoint("ProcessWaitingDeletingIndexes step 1");
#endif
			}
			if (currentWaitingDeletingIndexes.Count > 0)
			{
				List<DatedItem<ArchiveIndex>> currentWaitingDeletingIndexesForRemove = new List<DatedItem<ArchiveIndex>>();
				foreach (var index in currentWaitingDeletingIndexes)
				{
					if (Math.Abs(index.When.Subtract(DateTime.UtcNow).TotalSeconds) > 5000 && storageDrive.HasIndexWrote(index.Item.IndexClusterId))
					{
						currentWaitingDeletingIndexesForRemove.Add(index);
					}
				}

				lock (indexLock)
				{
#if TRACE
					performanceStopwatch.AddStartPoint("");
#endif
					foreach (var index in currentWaitingDeletingIndexesForRemove)
					{
						archiveIndexesHolder.AllIndexThumps.Remove(index.Item);
						_waitingQueues.WaitingDeletingIndexes.Remove(index);
					}
#if TRACE
					performanceStopwatch.AddCheckPoint("ProcessWaitingDeletingIndexes step 2");
#endif
				}
			}
		}
		private void MergeToBigIndex(IndexGroup indexThump)
		{
#if TRACE
			TraceLog performanceStopwatch = new TraceLog(1500);
#endif
			ArchiveIndex mainIndexWithoutFiles;
			List<ArchiveIndex> smallIndexes;
			lock (indexLock)
			{
#if TRACE
				performanceStopwatch.AddStartPoint("");
#endif
				if (!indexThump.GetIndexesForMerge(out mainIndexWithoutFiles, out smallIndexes))
				{
#if TRACE
					performanceStopwatch.AddCheckPoint("MergeToBigIndex return 1");
#endif
					return;
				}
				if (!LoadIndexes(smallIndexes))
				{
#if TRACE
					performanceStopwatch.AddCheckPoint("MergeToBigIndex return 2");
#endif
					return;
				}
#if TRACE
				performanceStopwatch.AddCheckPoint("MergeToBigIndex");
#endif
			}
			ErasePlan[] fileLinks = new ErasePlan[mainIndexWithoutFiles.FilePtrs().Length];
			for (int i = 0; i < mainIndexWithoutFiles.FilePtrs().Length; i++)
			{
				fileLinks[i] = filesKeeper.GetFileLink(mainIndexWithoutFiles.FilePtrs()[i]);
			}
			if (TryCreateIndex(mainIndexWithoutFiles, fileLinks))
			{
				lock (indexLock)
				{
#if TRACE
					performanceStopwatch.AddStartPoint("");
#endif
					var addedFiles = mainIndexWithoutFiles.FilePtrs();
					foreach (var addedFile in addedFiles)
					{
						FileHandle fileLink = FileHandle.CreateReadOnly(addedFile);
						AddIndexRecordToFileInitializer((ArchiveEntry)fileLink.FileInitializer, mainIndexWithoutFiles);
						foreach (ArchiveIndex smallIndex in smallIndexes)
						{
							DeleteIndexFromFileInitializer((ArchiveEntry)fileLink.FileInitializer, smallIndex);
						}
					}
					foreach (ArchiveIndex smallIndex in smallIndexes)
					{
						_waitingQueues.WaitingDeletingIndexes.Add(new DatedItem<ArchiveIndex>(smallIndex, DateTime.UtcNow));
						indexThump.RemoveIndex(smallIndex);
					}
#if TRACE
					performanceStopwatch.AddCheckPoint("MergeToBigIndex step 3");
#endif
				}
			}
		}
		private Boolean LoadIndexes(IEnumerable<ArchiveIndex> indexes)
		{
			List<ArchiveIndex> indexesToLoad = new List<ArchiveIndex>();
			foreach (ArchiveIndex index in indexes)
			{
				if (index.FilePtrs().Any(IsEmptyIndex))
				{
					indexesToLoad.Add(index);
				}
			}
			foreach (ArchiveIndex index in indexesToLoad)
			{
				ArchiveIndex existsIndex = null;
				try
				{
					using (ArchiveReadStream fileStreamProcessor = storageDrive.OpenFileForRead(index.IndexClusterId))
					{
						ErasePlan[] hashLinks;
						IndexFileReader.DeserializeIntexWithFiles(
									fileStreamProcessor.GetNetworkStream((Int32)fileStreamProcessor.GetStreamLength()),
									0,
									storageDrive.GetDriveRecord().DriveId,
									out existsIndex,
									out hashLinks);

						for (int i = 0; i < existsIndex.FilePtrs().Length; i++)
						{
							FileHandle alreadyLoadedFileLink = FileHandle.CreateReadOnly(existsIndex.FilePtrs()[i]);
							var foundFileNumber = Array.FindIndex(index.FilePtrs(), delegate (IntPtr filePtr)
																					{
																						return FileHandle.CreateReadOnly(filePtr).Equals(alreadyLoadedFileLink);
																					});
							if (foundFileNumber >= 0)
							{
								var fileIntPtr = index.FilePtrs()[foundFileNumber];
								filesKeeper.SetFileHashLink(fileIntPtr, hashLinks[i]);
								_cacheManager.AddHashLink(new FileRecord((FileDeepness)alreadyLoadedFileLink, fileIntPtr), hashLinks[i]);
							}
						}
					}
					continue;
				}
				catch (Exception exception)
				{
					Diagnostics.ErrorReporter.AddError(exception, "Could not load an index from a hard disk.");
					return false;
				}
				finally
				{
					if (existsIndex != null)
					{
						foreach (var filePtr in existsIndex.FilePtrs())
						{
							FileHandle.DestroyFile(filePtr);
						}
					}
				}
			}
			return true;
		}

		private List<DatedItem<FileRecord>> GetCurrentWaitingFilesList(Boolean alwaysMerge)
		{
			List<DatedItem<FileRecord>> result = new List<DatedItem<FileRecord>>();
			foreach (var file in _waitingQueues.WaitingAddingFiles)
			{
				if (Math.Abs(DateTime.UtcNow.Subtract(file.When).TotalMilliseconds) > 5000 || alwaysMerge)
				{
					result.Add(file);
				}
			}
			return result;
		}

		private List<DatedItem<FileRecord>> GetCurrentWaitingDeletingFilesList()
		{
			return _waitingQueues.WaitingDeletingFiles.ToList();
		}

		private void CreateNewIndexFromWaitingFiles(List<DatedItem<FileRecord>> oneGroup)
		{
			if (oneGroup.Count > 0)
			{
				List<DatedItem<FileRecord>> successfullyIndexedFiles = new List<DatedItem<FileRecord>>();
				List<IntPtr> intPtrs = new List<IntPtr>();
				List<ErasePlan> hashLinks = new List<ErasePlan>();
				Int32 zeroLinks = 0;
				foreach (var fileWithTime in oneGroup)
				{
					var intPtr = fileWithTime.Item.FilePtr;
					ErasePlan fileHashLink = filesKeeper.GetFileLink(intPtr);
					if(fileHashLink != null)
					{
						successfullyIndexedFiles.Add(fileWithTime);
						intPtrs.Add(intPtr);
						hashLinks.Add(fileHashLink);
					}
					else
					{
						zeroLinks++;
					}
				}
				if (zeroLinks > 0)
				{
					Diagnostics.ErrorReporter.AddWarning($"cnt null fileLinks = {zeroLinks}/{oneGroup.Count}");
				}
				ArchiveIndex indexWithoutFiles = new ArchiveIndex(new ArchiveId(Guid.NewGuid(), Guid.Empty), intPtrs.ToArray());
				if (TryCreateIndex(indexWithoutFiles, hashLinks.ToArray()))
				{
					CreateNewIndexFromAddedFiles(successfullyIndexedFiles, hashLinks, indexWithoutFiles);
				}
				else
				{
					Diagnostics.ErrorReporter.AddWarning("CreateNewIndexFromAddedFiles zero filelinks");
				}
			}
		}
		private void ProcessWaitingDeletingFiles(ICollection<DatedItem<FileRecord>> waitingDeletingFiles)
		{
			if (waitingDeletingFiles.Count > 0)
			{
				List<ArchiveIndex> oldIndexesAffected = new List<ArchiveIndex>();

				lock (indexLock)
				{
#if TRACE
					TraceLog performanceStopwatch = new TraceLog(1500);
					performanceStopwatch.AddStartPoint("");
#endif
					Double indexSize = 0;
					int i = 0;
					foreach (var deletingFile in waitingDeletingFiles)
					{
						FileInitializer initializer = deletingFile.Item.LongFileInitializer.FileInitializer;
						IndexInitializer indexClustersWithoutRepeats;
						if (archiveIndexesHolder.IndexInitializers.TryGetIndexInitializer((ArchiveEntry)initializer, out indexClustersWithoutRepeats))
						{
							foreach (Guid indexId in indexClustersWithoutRepeats)
							{
								ArchiveIndex oldIndex = archiveIndexesHolder.GetIndexById(indexId);
								indexSize += oldIndex.FilePtrs().Length;
								i++;
								Int32 fileNumberInIndex = Array.FindIndex(oldIndex.FilePtrs(), delegate (IntPtr filePtr) { return FileHandle.CreateReadOnly(filePtr).Equals(FileHandle.CreateReadOnly(deletingFile.Item.FilePtr)); });
								if (fileNumberInIndex >= 0)
								{
									oldIndex.DeleteFile(fileNumberInIndex);
									if (oldIndex.FilePtrs().Length == 0)
									{
										oldIndexesAffected.Add(oldIndex);
									}
								}
							}
							archiveIndexesHolder.IndexInitializers.TryDelIndexInitializer((ArchiveEntry)initializer);
							if (archiveIndexesHolder.IndexInitializers.GetNumberOfIndexesWithThisDescription(initializer.Description, initializer.FolderId) == 0)
							{
								storageDrive.DecrementFolderIndexesCounter(initializer.Description, initializer.FolderId);
							}
							FileHandle.DestroyFile(deletingFile.Item.FilePtr);
						}
						_waitingQueues.WaitingDeletingFiles.Remove(deletingFile);
					}

					foreach (ArchiveIndex oldIndexAffected in oldIndexesAffected)
					{
						_archiveIndexGrouppingHolder.RemoveIndex(oldIndexAffected);
					}
					if (oldIndexesAffected.Count > 0)
					{
						foreach (ArchiveIndex oldIndexAffected in oldIndexesAffected)
						{
							_waitingQueues.WaitingDeletingIndexes.Add(new DatedItem<ArchiveIndex>(oldIndexAffected, DateTime.UtcNow));
						}
					}
#if TRACE
					performanceStopwatch.AddCheckPoint($"DeleteOldIndexesForDeletedFiles filesForDelete={waitingDeletingFiles.Count}, avgIndexSize={(i == 0 ? 0 : indexSize / i)}");
#endif
				}
			}
		}
		private void DeleteIndexFromFileInitializer(ArchiveEntry fileInitializer, ArchiveIndex oldIndex)
		{
			IndexInitializer indexClustersWithoutRepeats;
			if (!archiveIndexesHolder.IndexInitializers.TryGetIndexInitializer(fileInitializer, out indexClustersWithoutRepeats))
			{
				return;
			}
			while (indexClustersWithoutRepeats.Contains(oldIndex))
			{
				indexClustersWithoutRepeats.Remove(oldIndex);
			}
			if (indexClustersWithoutRepeats.Count() == 0)
			{
				archiveIndexesHolder.IndexInitializers.TryDelIndexInitializer(fileInitializer);
			}
			else
			{
				archiveIndexesHolder.IndexInitializers.UpdateInitializer(fileInitializer, indexClustersWithoutRepeats);
			}
		}

		private void AddIndexRecordToFileInitializer(ArchiveEntry fileInitializer, ArchiveIndex index)
		{
			IndexInitializer indexClustersWithoutRepeats;
			if (!archiveIndexesHolder.IndexInitializers.TryGetIndexInitializer(fileInitializer, out indexClustersWithoutRepeats))
			{
				indexClustersWithoutRepeats = default(IndexInitializer);
			}
			indexClustersWithoutRepeats.Add(index);
			archiveIndexesHolder.IndexInitializers.UpdateInitializer(fileInitializer, indexClustersWithoutRepeats);
			if (!archiveIndexesHolder.AllIndexThumps.Contains(index))
			{
				archiveIndexesHolder.AllIndexThumps.Add(index);
			}
		}

		private Boolean IsEmptyIndex(IntPtr filePtr)
		{
			return filesKeeper.GetFileLink(filePtr) == null;
		}
	}
}
