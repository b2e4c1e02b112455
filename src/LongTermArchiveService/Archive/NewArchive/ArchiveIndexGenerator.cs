/*
 * Runs a background loop that calls the base ProcessPendingFiles every half second until
 * termination is requested. Archive indexes are written to storage together with their file links.
 * When termination is requested, the terminator waits for the loop's final pass and then saves one
 * folder index for each distinct pair of description and folder found in the holder's
 * file-to-index map. In read-only mode no thread is started, termination returns at once, and
 * saving an index returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LongTermArchiveService.Archive.Util;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
	internal class ArchiveIndexGenerator : ArchiveIndexGeneratorBase
	{
		public ArchiveIndexGenerator(IStorageDrive storageDrive,
			IFolderIndexGenerator folderIndexGenerator,
			ArchiveIndexesHolder archiveIndexHolder,
			IFilesKeeper filesKeeper,
			ICacheManager cacheManager,
			FilesGrouppingByDeepness filesGrouppingByDeepness)
			: base(storageDrive, archiveIndexHolder, filesKeeper, cacheManager, filesGrouppingByDeepness)
		{
			// In read-only mode the method returns before _folderIndexGenerator is set and before
			// the thread starts, so every later path checks ReadonlyMode before it relies on
			// either of them.
			if (StorageDrive.ReadonlyMode)
				return;

			if (folderIndexGenerator == null)
				throw new ArgumentNullException("folderIndexGenerator");

			_folderIndexGenerator = folderIndexGenerator;
			ThreadWrapper.Run(WorkFunc, "ArchiveIndexGenerator Thread");
		}

		/// <summary>
		/// The flag is set under ObjLocker so the loop sees it on its next pass. The method waits
		/// up to waitMs for the loop's signal, saves folder indexes even if the wait timed out, and
		/// returns whether the signal came.
		/// </summary>
		public override bool TerminateAndWait(int waitMs)
		{
			lock (ObjLocker)
				_terminated = true;

			if (StorageDrive.ReadonlyMode)
				return true;

			var result = _wh.WaitOne(waitMs);

			lock (ObjLocker)
				SaveIndexForFolders();

			return result;
		}

		public override bool TrySaveArchiveIndex(ArchiveIndex index, FileLinks[] fileLinkses)
		{
			if (StorageDrive.ReadonlyMode)
				return false;

			try {
				// The whole buffer is sized up front: the index bytes followed by every link's
				// bytes, written in one call.
				var indexBytesLength = index.ToBytesLength;
				var linksBytesLength = fileLinkses.Sum((item) => item.ToBytesLength);
				var totalLength = indexBytesLength + linksBytesLength;
				var bytes = new byte[totalLength];
				BytesConvertingUtils.ToBytes(index, fileLinkses, bytes, 0);

				using (var indexWriteStream = StorageDrive.CreateWriteStream(index.IndexInitializer, totalLength)) {
					indexWriteStream.Write(bytes, 0, totalLength);
				}
			} catch (Exception exc) {
				// A failed write removes whatever was created for this index, so no partial index
				// stays on disk, and the method returns false.
				StorageDrive.TryDeleteArchiveIndex(index.IndexInitializer);
				ArchiveLogger.ErrorLog.LogInfoException(exc, "Could not save the archive index to the disk.");
				return false;
			}

			return true;
		}

		private void SaveIndexForFolders()
		{
			// Groups folder ids by description and keeps each id once, so each description and
			// folder pair gets exactly one folder index save.
			var mapFiles = new Dictionary<MediaDescriptionInternal, List<Guid>>();
			foreach (var kvp in ArchiveIndexesHolder.FileToIndexMap.GetEnumerator()) {
				var fileInfo = kvp.Key;
				List<Guid> foldersByDescriptions;
				if (!mapFiles.TryGetValue(fileInfo.Description, out foldersByDescriptions)) {
					foldersByDescriptions = new List<Guid>();
					mapFiles[fileInfo.Description] = foldersByDescriptions;
				}
				if (!foldersByDescriptions.Contains(fileInfo.FolderId))
					foldersByDescriptions.Add(fileInfo.FolderId);
			}
			foreach (var folderByDescription in mapFiles) {
				foreach (var guid in folderByDescription.Value) {
					var folderIndexInitializer = new FolderIndexInitializer(folderByDescription.Key, guid);
					_folderIndexGenerator.TrySaveFolderIndex(folderIndexInitializer);
				}
			}
		}

		private void WorkFunc(ThreadArgs threadArgs)
		{
			try {
				while (threadArgs.IsNotCanceled) {
					bool terminated;
					lock (ObjLocker)
						terminated = _terminated;

					// The flag is read once per pass and passed on. A terminating pass still
					// processes files before it sets _wh, so the waiting terminator knows the
					// final pass is done. Errors in a pass are logged and do not stop the loop.
					try {
						ProcessPendingFiles(terminated);
					} catch (Exception exc) {
						ArchiveLogger.ErrorLog.LogInfoException(exc, "Error in in the process of accumulated files.");
					}
					if (terminated) {
						_wh.Set();
						return;
					}

					Thread.Sleep(500);
				}
			} catch (Exception exc) {
				ArchiveLogger.ErrorLog.LogInfoException(exc, "Error in ArchiveInDexGenerator Thread");
			}
		}

		private bool _terminated;
		private readonly IFolderIndexGenerator _folderIndexGenerator;
		/// <summary>
		/// A manual reset event, so once the loop sets it on exit it stays signaled for any later
		/// wait.
		/// </summary>
		private readonly ManualResetEvent _wh = new ManualResetEvent(false);
	}
}
