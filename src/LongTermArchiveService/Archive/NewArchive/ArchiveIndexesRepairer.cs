/*
 * Rebuilds archive indexes for files that were loaded without one. Files are ordered by their
 * creation time in storage and repaired one by one. Repaired files that have links are batched per
 * deepness group. A group's batch is written as a new index once it holds at least 1048576 bytes
 * of file and link data or more than 1000 files, and each group's remainder is written at the end.
 * The result lists the repaired files whose index was saved. An unexpected error is logged, and
 * the files collected so far are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Archive.Archiving.Helpers;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
	internal class ArchiveIndexesRepairer
	{
		public ArchiveIndexesRepairer(ArchiveLoaderResult archiveLoaderResult,
			IFolderIndexGenerator folderIndexGenerator,
			IStorageDrive storageDrive,
			IArchiveIndexGenerator archiveIndexGenerator,
			FilesGrouppingByDeepness filesGrouppingByDeepness,
			bool needDeepLog)
		{
			if (archiveLoaderResult == null)
				throw new ArgumentNullException("archiveLoaderResult");
			if (folderIndexGenerator == null)
				throw new ArgumentNullException("folderIndexGenerator");
			if (storageDrive == null)
				throw new ArgumentNullException("storageDrive");
			if (archiveIndexGenerator == null)
				throw new ArgumentNullException("archiveIndexGenerator");
			if (filesGrouppingByDeepness == null)
				throw new ArgumentNullException("filesGrouppingByDeepness");

			_archiveLoaderResult = archiveLoaderResult;
			_folderIndexGenerator = folderIndexGenerator;
			_storageDrive = storageDrive;
			_archiveIndexGenerator = archiveIndexGenerator;
			_needDeepLog = needDeepLog;
			_filesGrouppingByDeepness = filesGrouppingByDeepness;
		}

		public List<RepairingFileInfo> RepairArchiveIndexes()
		{
			var repairedFileInfos = new List<RepairingFileInfo>();

			try {
				var perfLog = new PerfLog(ArchiveLogger.RepairLog, _needDeepLog);

				ArchiveUtils.CallForcedGrabageCollect();
				perfLog.Start("Start restoring files without index.");

				var repairedFilesCount = 0;

				var filesForRepairSortedByTime = WrapFilesForRepairSortedByTime();

				// Keeps one pending batch per group, so GetGroupIndex must return a value below
				// GroupsCount.
				var currentlyRepairedFilesByGroups = new List<RepairingFileInfo>[_filesGrouppingByDeepness.GroupsCount];
				for (var i = 0; i < currentlyRepairedFilesByGroups.Length; i++)
					currentlyRepairedFilesByGroups[i] = new List<RepairingFileInfo>();
				foreach (var fileForRepairWrapper in filesForRepairSortedByTime) {
					var fileForRepairInitializer = fileForRepairWrapper.Value;

					IntPtr repairingFile;
					FileLinks repairingFileLinks;
					// Files repaired without links are counted and logged but never put into an
					// index.
					if (TryRepairFile(_folderIndexGenerator, fileForRepairInitializer,
						out repairingFile, out repairingFileLinks)) {
						repairedFilesCount++;
						LogRepairingProgress(repairedFilesCount, filesForRepairSortedByTime);

						if (repairingFileLinks != null) {
							var groupIndex = _filesGrouppingByDeepness.GetGroupIndex(File.GetFile(repairingFile));
							var currentlyRepairedFiles = currentlyRepairedFilesByGroups[groupIndex];

							// The size check runs before the current file is added. For example, a
							// group holding 1001 files is saved when the next file arrives, and
							// that file then starts a new batch. If the save fails, the batch is
							// kept and tried again at the group's next file.
							bool isIndexSaved = SaveRepairedFilesAsIndexIfNeed(currentlyRepairedFiles, false);
							if (isIndexSaved) {
								repairedFileInfos.AddRange(currentlyRepairedFiles);
								currentlyRepairedFiles.Clear();
							}

							currentlyRepairedFiles.Add(new RepairingFileInfo(repairingFile, repairingFileLinks));
						}
					}
				}
				// Remaining files in each group are saved even when small; these last batches, once
				// saved, also reach the returned list.
				foreach (var currentlyRepairedFiles in currentlyRepairedFilesByGroups) {
					if (SaveRepairedFilesAsIndexIfNeed(currentlyRepairedFiles, true))
						repairedFileInfos.AddRange(currentlyRepairedFiles);
				}

				ArchiveUtils.CallForcedGrabageCollect();
				perfLog.Stop(string.Format(
					"End of file recovery without index. All {0} files to recover, was recovered {1} files. Please restart server "
						+ "to access restored archive.",
					filesForRepairSortedByTime.Count,
					repairedFilesCount)
				);
			} catch (Exception exc) {
				CynobexLogMgr.LogException(exc, "Unforeseen error when restoring indexes, part of the data was not restored");
			}
			return repairedFileInfos;
		}

		/// <summary>
		/// Logs every tenth success, such as at 10, 20 and 30. The total shown counts every queued
		/// file, including those that fail to repair.
		/// </summary>
		private static void LogRepairingProgress(int totalRepairedFiles, List<ValueWithTime<IFileInitializer>> filesForRepairSortedByTime)
		{
			const int progressStep = 10;
			if (totalRepairedFiles % progressStep == 0) {
				ArchiveLogger.RepairLog.LogInfo(string.Format(
					"Another data portion has been restored, just restored: {0}/{1}",
					totalRepairedFiles, filesForRepairSortedByTime.Count
				));
			}
		}

		/// <summary>
		/// Sums the serialized length of each file and its links, then saves the batch when that
		/// sum reaches 1048576 bytes, the count exceeds 1000, or forceSaveIndex is set. Returns
		/// whether an index was written.
		/// </summary>
		private bool SaveRepairedFilesAsIndexIfNeed(List<RepairingFileInfo> currentlyRepairedFiles, bool forceSaveIndex)
		{
			long currentlyRepairedFilesSize =
				currentlyRepairedFiles.Sum(repairedFileInfo =>
					File.GetFile(repairedFileInfo.FilePtr).ToBytesLength + repairedFileInfo.FileLinks.ToBytesLength);

			bool isLargeIndex = currentlyRepairedFilesSize >= 1048576L;
			bool countIsLarge = currentlyRepairedFiles.Count > 1000;

			if (isLargeIndex || countIsLarge || forceSaveIndex) {
				return SaveRepairedFilesAsIndex(currentlyRepairedFiles);
			}
			return false;
		}

		/// <summary>
		/// Gets each file's creation time from storage and sorts in ascending order, so older files
		/// are repaired and indexed first. List.Sort is not stable, so files with equal times may
		/// come out in any order.
		/// </summary>
		private List<ValueWithTime<IFileInitializer>> WrapFilesForRepairSortedByTime()
		{
			var perfLog = new PerfLog(ArchiveLogger.RepairLog, _needDeepLog);
			perfLog.Start(string.Format("Start sorting files for recovery {0}", _archiveLoaderResult.LoadedFileInitializersWithoutIndexes.Count));
			var filesForRepairSortedByTime = new List<ValueWithTime<IFileInitializer>>(
				_archiveLoaderResult.LoadedFileInitializersWithoutIndexes.Count);
			foreach (var filePtr in _archiveLoaderResult.LoadedFileInitializersWithoutIndexes) {
				var fileCreationTime = _storageDrive.GetFileCreationTimeUtc(filePtr);
				filesForRepairSortedByTime.Add(new ValueWithTime<IFileInitializer>(filePtr, fileCreationTime));
			}
			filesForRepairSortedByTime.Sort((first, second) => first.Time.CompareTo(second.Time));
			perfLog.Stop(string.Format("End of sorting files for recovery {0}", _archiveLoaderResult.LoadedFileInitializersWithoutIndexes.Count));
			return filesForRepairSortedByTime;
		}

		private bool SaveRepairedFilesAsIndex(List<RepairingFileInfo> repairedFiles)
		{
			// An empty batch writes no index. A batch whose index is not saved stays in its group.
			if (repairedFiles.Count > 0) {
				var repairedFilePtrs =
					repairedFiles.Select(repairingFileInfo => repairingFileInfo.FilePtr).ToList();
				var repairedFileLinks = repairedFiles.Select(repairingFileInfo => repairingFileInfo.FileLinks).ToList();

				// Each saved batch gets a fresh id. The file pointers and the links are built from
				// the same list, so their orders match when passed to the save.
				var indexForRepairedFiles = new ArchiveIndex(
					new IndexInitializer(Guid.NewGuid(), Guid.Empty),
					repairedFilePtrs.ToArray());
				if (_archiveIndexGenerator.TrySaveArchiveIndex(indexForRepairedFiles, repairedFileLinks.ToArray())) {
					ArchiveLogger.RepairLog.LogInfo(
						string.Format(
							"Restored an index consisting of {0} files.In order for the recovered archive to be "
								+ "available, restart the server.", repairedFiles.Count));
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// FileRepairer rebuilds the file's record from its read stream. On failure, the folder's
		/// index is deleted, then the file is deleted once the read stream is disposed, and the
		/// returned record is destroyed. On success, the file is reopened for writing, its length
		/// is set to the scaled last saved length, and its header is rewritten with that length.
		/// Any exception, including a failed cast of the initializer, is logged and gives false.
		/// </summary>
		private bool TryRepairFile(IFolderIndexGenerator folderIndexGenerator, IFileInitializer fileInitializer, out IntPtr repairedFile, out FileLinks repairedFileLinks)
		{
			repairedFile = IntPtr.Zero;
			repairedFileLinks = null;
			try {
				long lastSaveFileLength;
				long sourceFileLength;
				bool repairSuccessful = true;
				using (var sourceFileStream = _storageDrive.CreateReadStream(fileInitializer)) {
					sourceFileLength = sourceFileStream.Length;
					if (!FileRepairer.TryRepairFile((FileInitializer)fileInitializer, sourceFileStream, out repairedFile, out repairedFileLinks, out lastSaveFileLength)) {
						var folderIndexInitializer = new FolderIndexInitializer(fileInitializer.Description, fileInitializer.FolderId);
						folderIndexGenerator.TryDeleteFolderIndex(folderIndexInitializer);

						repairSuccessful = false;
					}
				}
				if (!repairSuccessful) {
					bool fileDeleted;
					_storageDrive.TryDeleteFile(fileInitializer, out fileDeleted);
					File.DestroyFile(repairedFile);
					return false;
				}
				using (var outFileStream = _storageDrive.CreateWriteStream(fileInitializer, sourceFileLength, true)) {
					File f = File.GetFile(repairedFile);
					// The same scaled value sets both the stream length and the header length, so
					// the two stay in agreement.
					lastSaveFileLength = FileShrinkUtils.Scale(lastSaveFileLength, 524288L);
					outFileStream.SetLength(lastSaveFileLength);
					// need to rewrite file header with correct length

					FileHeader fileHeader = f.FileHeader;
					// All header fields except the length are copied unchanged from the repaired
					// record.
					FileHeader newFileHeader = new FileHeader(
						fileHeader.FirstSaved, fileHeader.LastSaved, lastSaveFileLength,
						fileHeader.PrevFileId, fileHeader.NextFileId, fileHeader.DeepnessInfo
						);
					File.ModifyFile(repairedFile, f.FileInitializer, f.FileStatus, newFileHeader);
				}
				return true;
			} catch (Exception exc) {
				ArchiveLogger.ErrorLog.LogInfoException(exc, "Could not restore the file without an index.");
				return false;
			}
		}

		private readonly ArchiveLoaderResult _archiveLoaderResult;
		private readonly IFolderIndexGenerator _folderIndexGenerator;
		private readonly IStorageDrive _storageDrive;
		private readonly IArchiveIndexGenerator _archiveIndexGenerator;
		private readonly bool _needDeepLog;
		private readonly FilesGrouppingByDeepness _filesGrouppingByDeepness;
	}
}
