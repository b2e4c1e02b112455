/*
 * Builds the in-memory archive state of one drive at start-up: it scans the drive for file
 * entries, reads every index file, keeps only index entries whose file exists, and records which
 * indexes hold each file. Files must be scanned before indexes, because matching removes each
 * found file from the scan map, and what is left is reported as files without indexes. The
 * resulting map and index list are handed to the ArchiveIndexGenerator built in the constructor
 * through ArchiveIndexesHolder, so the generator starts from exactly what was loaded. In writable
 * mode empty indexes are then deleted, a repairer is created and merging is started.
 */
using System;
using System.Collections.Generic;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive {
	class ArchiveLoader : IArchiveLoader {
		private readonly IStorageDrive _storageDrive;
		private readonly IArchiveIndexGenerator _archiveIndexGenerator;
		private readonly ArchiveLoaderResult _archiveLoaderResult;
		private readonly IFolderIndexGenerator _folderIndexGenerator;

		private readonly IFilesKeeper _filesKeeper;
		private readonly bool _needDeepLog;

		private readonly FilesGrouppingByDeepness _filesGrouppingByDeepness =
			new FilesGrouppingByDeepness(new List<double> { 30, 90, 365, 730 }); // до 1 мес, до 3 мес, до 1 года, до 2 лет, до бесконечности

		public ArchiveLoader(IStorageDrive storageDrive, IFolderIndexGenerator folderIndexGenerator, IFilesKeeper filesKeeper, ICacheManager cacheManager,
			bool needDeepLog) {
			if (storageDrive == null)
				throw new ArgumentNullException("storageDrive");

			if (folderIndexGenerator == null)
				throw new ArgumentNullException("folderIndexGenerator");

			if (filesKeeper == null)
				throw new ArgumentNullException("filesKeeper");

			_storageDrive = storageDrive;
			_folderIndexGenerator = folderIndexGenerator;
			_filesKeeper = filesKeeper;
			_needDeepLog = needDeepLog;
			_archiveLoaderResult = new ArchiveLoaderResult();
			// The holder wraps FileOnIndexesMap and LoadedIndexes of _archiveLoaderResult, so what
			// TryLoadIndex records later becomes the generator's state.
			_archiveIndexGenerator = new ArchiveIndexGenerator(_storageDrive, folderIndexGenerator, new ArchiveIndexesHolder(_archiveLoaderResult.FileOnIndexesMap, _archiveLoaderResult.LoadedIndexes), _filesKeeper, cacheManager, _filesGrouppingByDeepness);
		}

		/// <summary>
		/// Must be called once before the returned generator is used. In read-only mode
		/// archiveIndexesRepairer stays null and no index file is deleted. loadedFiles lists
		/// pointers of files found both on the drive and in at least one index.
		/// </summary>
		public IArchiveIndexGenerator LoadIndexesAndFiles(ICacheManager cacheManager, out List<nint> loadedFiles, out ArchiveIndexesRepairer archiveIndexesRepairer) {
			archiveIndexesRepairer = null;

			IPerfLog log = new PerfLog(ArchiveLogger.InfoLog, _needDeepLog);
			ArchiveUtils.CallForcedGrabageCollect();
			log.Start($"Start downloading archive on the way {_storageDrive.StorageDriveInfo.StoragePath}.");

			LoadArchiveForStorageDrive(cacheManager);

			if (!_storageDrive.ReadonlyMode) {
				DeleteArchiveIndexesWithoutFiles();
			}

			if (!_storageDrive.ReadonlyMode) {
				archiveIndexesRepairer = new ArchiveIndexesRepairer(_archiveLoaderResult, _folderIndexGenerator, _storageDrive, _archiveIndexGenerator, _filesGrouppingByDeepness, _needDeepLog);
			}

			loadedFiles = _archiveLoaderResult.LoadedFiles;

			// Runs after loading, so all kept indexes become merge candidates.
			_archiveIndexGenerator.StartMergeIndex();

			log.Stop($"Finish load archive from {_storageDrive.StorageDriveInfo.StoragePath}. Was load {loadedFiles.Count} files.");
			ArchiveUtils.CallForcedGrabageCollect();

			return _archiveIndexGenerator;
		}

		/// <summary>
		/// Deletes from the drive the indexes in which no existing file was found; a failed
		/// deletion is only missing from the count.
		/// </summary>
		private void DeleteArchiveIndexesWithoutFiles() {
			IPerfLog log = new PerfLog(ArchiveLogger.InfoLog, _needDeepLog);
			log.Start("Start deleting indexes without files.");

			var deletedIndexes = 0;
			foreach (var index in _archiveLoaderResult.IndexesWithoutFiles) {
				if (_storageDrive.TryDeleteArchiveIndex(index.IndexInitializer))
					deletedIndexes++;
			}

			log.Stop($"Finish remove indexes (without files). Was indexes {_archiveLoaderResult.IndexesWithoutFiles.Count} count, was removes {deletedIndexes} indexes.");
		}

		private void LoadArchiveForStorageDrive(ICacheManager cacheManager) {
			ArchiveUtils.CallForcedGrabageCollect();
			var loadedFiles = LoadFiles();

			foreach (var index in LoadIndexes()) {
				TryLoadIndex(index, loadedFiles, cacheManager);
			}

			// Whatever is left in the scan map was not listed by any index.
			foreach (var item in loadedFiles.GetEnumerator()) {
				_archiveLoaderResult.LoadedFileInitializersWithoutIndexes.Add(item.Value);
			}

			ArchiveUtils.CallForcedGrabageCollect();
		}

		/// <summary>
		/// Every file of the index goes to the cache, but only files present in the scan map are
		/// linked to the index. Once matched, the file is removed from that map, so a later index
		/// listing the same file does not count it. An index with no match is recorded as without
		/// files; otherwise a copy holding only the matched pointers is kept.
		/// </summary>
		private void TryLoadIndex(ArchiveIndex index, FileInitializerDictionary<IFileInitializer> loadedFileInitializersMap, ICacheManager cacheManager) {
			var log = new DelayLog(1000);
			var correctArchive = false;
			var correctFiles = new List<nint>();
			log.Start();
			foreach (var filePtr in index.Files) {
				var file = File.GetFile(filePtr);
				cacheManager.AddFile(new FileWithPtr(file, filePtr), _filesKeeper.TryGetFileLinks(filePtr));

				IFileInitializer fileInitializerInSet;
				if (loadedFileInitializersMap.TryGetValue(file.FileInitializer, out fileInitializerInSet)) {
					ArchiveIndexesList archiveIndexes;
					if (!_archiveLoaderResult.FileOnIndexesMap.TryGetValue(file.FileInitializer, out archiveIndexes)) {
						archiveIndexes = new ArchiveIndexesList();
					}

					archiveIndexes.Add(index);
					_archiveLoaderResult.FileOnIndexesMap.SetValue(file.FileInitializer, archiveIndexes);
					if (archiveIndexes.Count == 1) {
                        _archiveLoaderResult.LoadedFiles.Add(filePtr);
                    }
					loadedFileInitializersMap.TryDeleteValue(file.FileInitializer);
					correctArchive = true;
					correctFiles.Add(filePtr);
				}
			}
			log.Stop($"ArchiveLoader.TryLoadIndex.AddFiles filesCnt={index.Files.Length}");

			if (!correctArchive) {
				_archiveLoaderResult.IndexesWithoutFiles.Add(index);
			}
			else {
				var filteredIndex = new ArchiveIndex(index.IndexInitializer, correctFiles.ToArray());
				_archiveLoaderResult.LoadedIndexes.Add(filteredIndex);
			}
		}

		/// <summary>
		/// Walks source, archive type, media type with thinning layer, folder and file, and builds
		/// one initializer per file found, keyed by itself for lookup by equality.
		/// </summary>
		private FileInitializerDictionary<IFileInitializer> LoadFiles() {
			IPerfLog log = new PerfLog(ArchiveLogger.InfoLog, _needDeepLog);
			ArchiveUtils.CallForcedGrabageCollect();
			log.Start("Start downloading files.");

			var loadedFilesCount = 0;
			var loadedFileInitializersMap = new FileInitializerDictionary<IFileInitializer>();
			foreach (var sourceId in _storageDrive.GetSourceIds()) {
				foreach (var archiveType in _storageDrive.GetArchiveTypes(sourceId)) {
					foreach (var mediaTypeWithThinningLayer in _storageDrive.GetMediaTypesWithThinningLayer(sourceId, archiveType)) {
						foreach (var fileFolder in _storageDrive.GetFileFolders(sourceId, archiveType, mediaTypeWithThinningLayer)) {
							foreach (var fileId in _storageDrive.GetFiles(sourceId, archiveType, mediaTypeWithThinningLayer, fileFolder)) {
								var description = new MediaDescriptionInternal(archiveType,
									mediaTypeWithThinningLayer.MediaTypes, sourceId, mediaTypeWithThinningLayer.ThinningLayer);
								var fileInitializer = new FileInitializer(description,
									_storageDrive.StorageDriveInfo.DriveId, fileFolder, fileId);
								loadedFileInitializersMap.SetValue(fileInitializer, fileInitializer);
								loadedFilesCount++;
							}
						}
					}
				}
			}

			log.Stop($"End of file download.Total {loadedFilesCount} Files are loaded.");
			ArchiveUtils.CallForcedGrabageCollect();

			return loadedFileInitializersMap;
		}

		/// <summary>
		/// Lazy sequence: indexes are read one at a time as the caller iterates, and the closing
		/// log runs only after the last one. Indexes that fail to load are skipped.
		/// </summary>
		private IEnumerable<ArchiveIndex> LoadIndexes() {
			IPerfLog log = new PerfLog(ArchiveLogger.InfoLog, _needDeepLog);

			ArchiveUtils.CallForcedGrabageCollect();
			log.Start("Start loading indexes.");

			var loadedIndexes = 0;

			foreach (var indexFolder in _storageDrive.GetIndexFolders()) {
				foreach (var indexId in _storageDrive.GetIndexes(indexFolder)) {
					var indexInitializer = new IndexInitializer(indexId, indexFolder);

					ArchiveIndex archiveIndex;
					if (TryLoadIndex(indexInitializer, out archiveIndex)) {
						loadedIndexes++;
						yield return archiveIndex;
					}
				}
			}

			ArchiveUtils.CallForcedGrabageCollect();
			log.Stop($"End of loading indexes.Total {loadedIndexes} Indexes are loaded.");
		}

		/// <summary>
		/// Reads the whole index file, parses it with the drive id, and stores each file's links in
		/// FilesKeeper by the parsed pointer. On any exception the index file is deleted from the
		/// drive and false is returned.
		/// </summary>
		private bool TryLoadIndex(IndexInitializer indexInitializer, out ArchiveIndex result) {
			var log = new DelayLog(1000);

			log.Start();

			result = null;
			try {
				using (var stream = _storageDrive.CreateReadStream(indexInitializer)) {
					var log2 = new DelayLog(1000);
					log2.Start();
					var bytes = stream.Read((int)stream.Length);
					log2.Stop("TryLoadIndex.streamRead");

					log2.Start();
					FileLinks[] fileLinkses;
					var driveId = _storageDrive.StorageDriveInfo.DriveId;
					BytesConvertingUtils.ParseArchiveIndexesAndRepairIfNeeded(bytes, 0, driveId, out result, out fileLinkses);
					log2.Stop("TryLoadIndex.FromBytes");

					log2.Start();
					long linksBytes = 0;
					for (var i = 0; i < result.Files.Length; i++) {
						var file = result.Files[i];
						_filesKeeper.SetFileLinks(file, fileLinkses[i]);
						linksBytes += fileLinkses[i].ToBytesLength;
					}
					log2.Stop($"TryLoadIndex.SetFileLinks filesCnt={result.Files.Length}, sumLinksSize={linksBytes}");
				}
			}
			catch (Exception exception) {
				ArchiveLogger.ErrorLog.LogInfoException(exception, "Could not load an archive index from the disk.");
				_storageDrive.TryDeleteArchiveIndex(indexInitializer);
				return false;
			}

			log.Stop("TryLoadIndex");
			return true;
		}
	}
}
