/*
 * Maps the archive onto a tree of directories on a local disk and gives the archive layer its file
 * operations there. Paths sit under the drive's storage path: a channel folder named by GUID, then
 * the archive type number, the media resource folder name, an archive folder GUID and the files
 * inside. Index files live under a separate fixed-name folder at the root. Each create and delete
 * method first checks the read-only flag, and the listing methods parse folder and file names back
 * into ids, skipping names that do not parse. Filesystem errors in the listing and delete methods
 * are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.NewArchive;

namespace App.Archive
{
	/// <summary>
	/// Pairs a drive layer with a numeric rating.
	/// </summary>
	internal class StorageDriveRating
	{
		public ArchiveLayer Drive;

		public double Rating;
	}

	/// <summary>
	/// Virtual archive driver "Local HDD" is used for archives that use a regular local disk.
	/// </summary>
	internal class StorageDriveHdd : ArchiveLayer
	{
		private readonly StorageDriveInfo _storageDriveInfo;
		private readonly ExternalArchiveOccupiedSpace _externalArchiveOccupiedSpace;
		/// <summary>
		/// Set once in the constructor; when true, every create method throws and every delete
		/// method returns false without touching the disk.
		/// </summary>
		private readonly bool _readOnly;
		private readonly IArchiveDrivesService _archiveDrivesService;
		/// <summary>
		/// Buffer size passed to every writable stream this class creates; read streams use a fixed
		/// 4096 instead.
		/// </summary>
		private readonly int _readingBufferSizeInBytes;

		/// <summary>
		/// Information about the storage drive of the archive.
		/// </summary>
		public StorageDriveInfo StorageDriveInfo
		{
			get { return _storageDriveInfo; }
		}

		/// <summary>
		/// Explicitly saying if the archive uses an external directory - how much free space is in the directory.
		/// </summary>
		public ExternalArchiveOccupiedSpace ExternalArchiveOccupiedSpace
		{
			get { return _externalArchiveOccupiedSpace; }
		}

		/// <summary>
		/// Is the drive mode read-only mean that the drive only provides data.
		/// </summary>
		public bool IsReadOnly
		{
			get { return _readOnly; }
		}

		public StorageDriveHdd(StorageDriveInfo storageDriveInfo, ExternalArchiveOccupiedSpace externalArchiveOccupiedSpace, IArchiveDrivesService archiveDrivesService, int readingBufferSizeInBytes, bool readOnly = false)
		{
			if (storageDriveInfo == null) {
				throw new ArgumentNullException(nameof(storageDriveInfo));
			}

			if (externalArchiveOccupiedSpace == null) {
				throw new ArgumentNullException(nameof(externalArchiveOccupiedSpace));
			}

			_storageDriveInfo = storageDriveInfo;
			_externalArchiveOccupiedSpace = externalArchiveOccupiedSpace;
			// The drives service is used only by TryGetAvailableSpaceInBytes.
			_archiveDrivesService = archiveDrivesService;
			_readOnly = readOnly;
			_readingBufferSizeInBytes = readingBufferSizeInBytes;
		}

		/// <summary>
		/// Get the file creation DateTime from the archive.
		/// </summary>
		public DateTime GetFileCreationTime(ArchiveFileWithBaseFolder archiveFile)
		{
			try {
				var creationInfo = new FileInfo(StorageDriveHddUtils.GetFullName(archiveFile, _storageDriveInfo.StoragePath));
				return creationInfo.CreationTimeUtc;
			} catch (Exception) {
				// We just return minimum DateTime.
				return DateTime.MinValue;
			}
		}

		/// <summary>
		/// Create a FileStream to read the file from the archive.
		/// </summary>
		public ReadableStream OpenRead(ArchiveFileWithBaseFolder archiveFile)
		{
			return StreamHelper.OpenRead(StorageDriveHddUtils.GetFullName(archiveFile, _storageDriveInfo.StoragePath),
				4096);
		}

		/// <summary>
		/// Create a FileStream to read the index from the archive.
		/// </summary>
		public ReadableStream OpenRead(ArchiveIndexWithBaseFolder archiveIndex)
		{
			return StreamHelper.OpenRead(StorageDriveHddUtils.GetIndexFullName(archiveIndex, _storageDriveInfo.StoragePath), 4096);
		}

		/// <summary>
		/// Create a stream for writting an archive file.
		/// </summary>
		public WritableStream CreateWriteStream(ArchiveFileWithBaseFolder archiveFile, long fileSize, bool usePreallocateSpace)
		{
			var timer = new DebugTime(1500);
			timer.Start("");
			string fileName = StorageDriveHddUtils.GetFullName(archiveFile, _storageDriveInfo.StoragePath);
			timer.Stop("StorageDriveHddUtils.GetFullName");

			// The path is resolved before the read-only check so the exception message can name
			// it.
			if (_readOnly) {
				string error = string.Format("Attempt to create a file stream for an archive file in Readonly mode, on the way {0}", fileName);
				throw new ArchiveInternalException(error);
			}

			// Only archive file streams can ask for preallocated space; both index writers pass
			// false.
			return StreamHelper.CreateWritable(fileName, fileSize, usePreallocateSpace, _readingBufferSizeInBytes);
		}

		/// <summary>
		/// Create a stream for writing an archive index.
		/// </summary>
		public WritableStream CreateWriteStream(ArchiveIndexWithBaseFolder archiveIndex, long fileSize)
		{
			string fileName = StorageDriveHddUtils.GetIndexFullName(archiveIndex, _storageDriveInfo.StoragePath);
			if (_readOnly) {
				string error = string.Format("Attempt to create a file stream to write for an archive index in Readonly mode, on the way {0}", fileName);
				throw new ArchiveInternalException(error);
			}
			return StreamHelper.CreateWritable(fileName, fileSize, false, _readingBufferSizeInBytes);
		}

		/// <summary>
		/// Create a stream for writting the index file with archive files.
		/// </summary>
		public WritableStream CreateWriteStream(ArchiveFolderIndexOfArchiveFiles folderIndex, long fileSize)
		{
			// The path comes from the same StorageDriveHddUtils resolver that
			// OpenFolderIndexForReading uses when GetFiles reads this index back.
			string fileName = StorageDriveHddUtils.GetFolderIndexFullName(folderIndex, _storageDriveInfo.StoragePath);
			if (_readOnly) {
				string error = string.Format("Attempt to create a file stream to write to the folder index with archive files in Readonly mode, on the way {0}", fileName);
				throw new ArchiveInternalException(error);
			}
			return StreamHelper.CreateWritable(fileName, fileSize, false, _readingBufferSizeInBytes);
		}

		/// <summary>
		/// Create a FileStream to read the file.
		/// </summary>
		private ReadableStream OpenFolderIndexForReading(ArchiveFolderIndexOfArchiveFiles folderIndex)
		{
			// Used by GetFiles to read a folder index.
			return StreamHelper.OpenRead(StorageDriveHddUtils.GetFolderIndexFullName(folderIndex, _storageDriveInfo.StoragePath), 4096);
		}

		/// <summary>
		/// Attempt to remove an archive file.
		/// </summary>
		public bool TryDeleteFile(ArchiveFileWithBaseFolder archiveFile, out bool deleted)
		{
			// deleted stays false unless this call removed a file, so a missing file gives true
			// with deleted still false.
			deleted = false;
			if (_readOnly) {
				return false;
			}
			string fileName = string.Empty;
			try {
				var timer = new DebugTime(1500);
				timer.Start("");
				fileName = StorageDriveHddUtils.GetFullName(archiveFile, _storageDriveInfo.StoragePath);
				// A file that is already gone counts as success, so repeated cleanup of the same
				// file succeeds.
				if (!File.Exists(fileName)) {
					return true;
				}
				File.Delete(fileName);

				deleted = true;
				timer.Stop("StorageDriveHdd.TryDeleteFile");
				return true;
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, string.Format("Could not delete the archive file on the way {0}", fileName));
				return false;
			}
		}

		/// <summary>
		/// Attempt to remove the archive index file.
		/// </summary>
		public bool TryDeleteIndex(ArchiveIndexWithBaseFolder archiveIndex)
		{
			if (_readOnly) {
				return false;
			}

			string fileName = string.Empty;
			try {
				fileName = StorageDriveHddUtils.GetIndexFullName(archiveIndex, _storageDriveInfo.StoragePath);
				// A missing index is not an error and still returns true.
				if (File.Exists(fileName)) {
					File.Delete(fileName);
				}
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, string.Format("Unable to delete archive index on the way {0}", fileName));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Attempts to delete the folder index file with archive files.
		/// </summary>
		public bool TryDeleteFolderIndex(ArchiveFolderIndexOfArchiveFiles folderIndex)
		{
			if (_readOnly) {
				return false;
			}

			try {
				string fileName = StorageDriveHddUtils.GetFolderIndexFullName(folderIndex, _storageDriveInfo.StoragePath);
				// A missing folder index also counts as success.
				if (!File.Exists(fileName)) {
					return true;
				}
				File.Delete(fileName);
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, "Unable to remove the index for the archive file folder.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Attempt to get the remaining space in the archive.
		/// </summary>
		public bool TryGetAvailableSpaceInBytes(out long result)
		{
			result = 0;
			try {
				// Free space comes from the drives service for the drive holding the storage path;
				// result stays 0 if that lookup throws.
				result = _archiveDrivesService.GetDriveInfoFromPath(StorageDriveInfo.StoragePath).AvailableFreeSpace;
				return true;
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, string.Format("Could not find out free space for disk {0}", StorageDriveInfo.StoragePath));
				return false;
			}
		}

		/// <summary>
		/// Delete the archive folder index.
		/// </summary>
		public bool DeleteFolder(FrameSource2 folderIndex, Guid archiveId)
		{
			if (_readOnly) {
				return false;
			}
			string folderName = string.Empty;
			try {
				folderName = StorageDriveHddUtils.GetFolderFullName(folderIndex, archiveId, _storageDriveInfo.StoragePath);
				if (Directory.Exists(folderName)) {
					// Directory.Delete without the recursive flag removes only an empty directory;
					// a non-empty one throws, and the exception is logged below.
					Directory.Delete(folderName);
				}
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, string.Format("Failed to delete the folder {0}.", folderName));
			}
			return true;
		}

		/// <summary>
		/// Returns the ids of the channels that have folders on the disk.
		/// </summary>
		public IEnumerable<Guid> GetChannels()
		{
			// Scans the storage root, where each channel has a folder named by its GUID.
			var result = new List<Guid>();
			string[] stringedDirectories;
			string error = string.Empty;

			try {
				error = StorageDriveInfo.StoragePath;
				// A missing storage root yields an empty list, not an error.
				if (!Directory.Exists(error)) {
					return result;
				}

				stringedDirectories = Directory.GetDirectories(error);
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, $"Could not get a list of channel folders on the way {error}");
				return result;
			}

			foreach (string folderPath in stringedDirectories) {
				bool skipFolder;
				Guid channelId;

				try {
					// Skip folders with indexes.
					skipFolder = string.Equals(Path.GetFileName(folderPath), "22228fe590fd4280850d55e218b34ebf", StringComparison.InvariantCultureIgnoreCase);
				} catch (ArgumentException aex) {
					// If Path.GetFileName rejects the path, that folder is logged and skipped, and
					// the scan goes on.
					AppLogs.Instance.LogException(aex, $"Incorrect path {folderPath}");
					continue;
				}

				// Besides the index folder, any folder whose name does not parse as a GUID is
				// ignored.
				if (skipFolder || !StorageDriveHddUtils.TryParseGuidFromName(folderPath, out channelId)) {
					continue;
				}
				result.Add(channelId);
			}
			return result;
		}

		/// <summary>
		/// Returns the list of archives available on disk.
		/// </summary>
		public IEnumerable<ArchiveTypes> GetArchiveTypes(Guid channelId)
		{
			var availableTypes = new List<ArchiveTypes>();
			string[] folders;
			string error = string.Empty;

			try {
				// Channel folders use the GUID's "N" format, 32 hex digits without hyphens.
				error = Path.Combine(StorageDriveInfo.StoragePath, channelId.ToString("N"));
				if (!Directory.Exists(error)) {
					return availableTypes;
				}

				folders = Directory.GetDirectories(error);
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, string.Format("Could not get a list of folders on the way {0}", error));
				return availableTypes;
			}

			foreach (string folderName in folders) {
				int parsedEnum;
				// A folder counts only if its name parses as an int that is a defined ArchiveTypes
				// value; other folders are skipped.
				if (!StorageDriveHddUtils.TryParseIntFromName(folderName, out parsedEnum) || !Enum.IsDefined(typeof(ArchiveTypes), parsedEnum)) {
					continue;
				}
				var archiveType = (ArchiveTypes)parsedEnum;
				availableTypes.Add(archiveType);
			}

			return availableTypes;
		}

		/// <summary>
		/// Returns the list of media resource types available on disk.
		/// </summary>
		public IEnumerable<ArchiveResources> GetResources(Guid channelId, ArchiveTypes archiveType)
		{
			var mediaResources = new List<ArchiveResources>();
			string[] stringedDirectories;
			string error = string.Empty;

			try {
				// The archive type folder is named by its numeric value in invariant culture, so
				// the name does not change with the system locale.
				error = Path.Combine(StorageDriveInfo.StoragePath, channelId.ToString("N"), ((int)archiveType).ToString(CultureInfo.InvariantCulture));
				if (!Directory.Exists(error)) {
					return mediaResources;
				}

				stringedDirectories = Directory.GetDirectories(error);
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, string.Format("Could not get a list of folders on the way {0}", error));
				return mediaResources;
			}

			foreach (string folderName in stringedDirectories) {
				// Folder names follow ArchiveResources.FolderName: "2" becomes type 2 with number
				// 0, "2.3" becomes type 2 with number 3, and "2.x" is skipped because its number
				// does not parse; parts after a second dot are ignored.
				string[] splitName = Path.GetFileName(folderName).Split('.');

				int parsedEnum;
				// The type part must be a defined MediaTypes value.
				if (!(StorageDriveHddUtils.TryParseIntFromName(splitName[0], out parsedEnum) && Enum.IsDefined(typeof(MediaTypes), parsedEnum))) {
					continue;
				}
				var type = (MediaTypes)parsedEnum;

				if (splitName.Length > 1) {
					int resourceNumber;
					if (int.TryParse(splitName[1], out resourceNumber)) {
						mediaResources.Add(new ArchiveResources(type, resourceNumber));
					}
					continue;
				}
				mediaResources.Add(new ArchiveResources(type, 0));
			}
			return mediaResources;
		}

		/// <summary>
		/// Returns the list of available archive folders on disk.
		/// </summary>
		public IEnumerable<Guid> GetFolders(Guid channelId, ArchiveTypes archiveType, ArchiveResources archiveResources)
		{
			var result = new List<Guid>();
			string[] stringedDirectories;

			string error = string.Empty;

			try {
				// The resource folder name comes from ArchiveResources.FolderName, the same form
				// GetResources parses.
				error = Path.Combine(StorageDriveInfo.StoragePath, channelId.ToString("N"), ((int)archiveType).ToString(CultureInfo.InvariantCulture),
					archiveResources.FolderName);
				if (!Directory.Exists(error)) {
					return result;
				}

				stringedDirectories = Directory.GetDirectories(error);
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, string.Format("Could not get a list of folders on the way {0}", error));
				return result;
			}

			foreach (string folderName in stringedDirectories) {
				Guid folderId;
				if (!StorageDriveHddUtils.TryParseGuidFromName(folderName, out folderId)) {
					continue;
				}
				result.Add(folderId);
			}
			return result;
		}

		/// <summary>
		/// Returns the list of available archive files on the disk.
		/// </summary>
		public IEnumerable<Guid> GetFiles(Guid channelId, ArchiveTypes archiveType, ArchiveResources archiveResources, Guid folderId)
		{
			// Tries the folder index first: a "<folderId>.fidx" file beside the folder holds the
			// list of file ids. If it is missing or cannot be read, the error is logged and the
			// method falls back to listing the folder's files.
			string fileName = string.Empty;
			try {
				fileName = Path.Combine(StorageDriveInfo.StoragePath, channelId.ToString("N"), ((int)archiveType).ToString(CultureInfo.InvariantCulture),
					archiveResources.FolderName, folderId.ToString("N") + ".fidx");
				if (File.Exists(fileName)) {
					var archiveFolder = new ArchiveFolderIndexOfArchiveFiles(new FrameSource2(archiveType, archiveResources.MediaType, channelId,
						archiveResources.ResourceNumber), folderId);
					using (ReadableStream stream = OpenFolderIndexForReading(archiveFolder)) {
						ArchiveFilesIndex filesIndex;
						// The whole index file is read in one call and deserialized from offset 0.
						Serialization.DeserializeDataContract(stream.Read((int)stream.GetLength()), 0, out filesIndex);
						// The stored ids are returned as they are, without checking that the files
						// exist.
						return filesIndex.FileIds;
					}
				}
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, string.Format("Could not read the index for the archive file folder on the way {0}.", fileName));
			}

			var result = new List<Guid>();
			var path = string.Empty;
			string[] files;

			try {
				path = Path.Combine(StorageDriveInfo.StoragePath, channelId.ToString("N"), ((int)archiveType).ToString(CultureInfo.InvariantCulture),
					archiveResources.FolderName, folderId.ToString("N"));
				if (!Directory.Exists(path)) {
					return result;
				}

				files = Directory.GetFiles(path);
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, string.Format("Could not get a list of files on the way {0}", path));
				return result;
			}

			// Only file names that parse as GUIDs become ids; other files in the folder are
			// skipped.
			foreach (string fileNamePath in files) {
				Guid fileId;
				if (StorageDriveHddUtils.TryParseGuidFromName(fileNamePath, out fileId)) {
					result.Add(fileId);
				}
			}

			return result;
		}

		/// <summary>
		/// Get a list of channels (indexes) with available archives.
		/// </summary>
		public IEnumerable<Guid> GetIndexFolders()
		{
			// Guid.Empty always comes first, even when the scan fails, and stands for the root of
			// the index folder, which GetIndexes reads when given Guid.Empty.
			var result = new List<Guid> { Guid.Empty };
			string[] directories;
			string error = string.Empty;
			try {
				error = Path.Combine(_storageDriveInfo.StoragePath, "22228fe590fd4280850d55e218b34ebf");
				if (!Directory.Exists(error)) {
					return result;
				}

				directories = Directory.GetDirectories(error);
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, string.Format("Failed to get a list of folders indexes on the way {0}", error));
				return result;
			}

			foreach (string folderPath in directories) {
				Guid channelId;
				// Subfolders whose names do not parse as GUIDs are skipped.
				if (!StorageDriveHddUtils.TryParseGuidFromName(folderPath, out channelId)) {
					continue;
				}
				result.Add(channelId);
			}
			return result;
		}

		/// <summary>
		/// Returns a list of index ids from the given directory that can be read.
		/// </summary>
		public IEnumerable<Guid> GetIndexes(Guid folderId)
		{
			var timer = new DebugTime(1000);
			timer.Start("");

			var result = new List<Guid>();
			string[] indexFiles;

			string error = string.Empty;
			try {
				// Guid.Empty maps to the index root itself, because Path.Combine with an empty
				// last part keeps the root path; any other id names a subfolder in "N" format.
				error = Path.Combine(_storageDriveInfo.StoragePath, "22228fe590fd4280850d55e218b34ebf", folderId == Guid.Empty ? string.Empty : folderId.ToString("N"));
				if (!Directory.Exists(error)) {
					return result;
				}

				// Only files with the .idx extension are listed, and of those only GUID-named ones
				// are kept.
				indexFiles = Directory.GetFiles(error, "*.idx");
			} catch (Exception ex) {
				AppLogs.Instance.LogException(ex, string.Format("Could not get a list of indexes on the way {0}", error));
				return result;
			}
			foreach (string file in indexFiles) {
				Guid indexId;
				if (!StorageDriveHddUtils.TryParseGuidFromName(file, out indexId)) {
					continue;
				}
				result.Add(indexId);
			}

			timer.Stop("GetIndexes");
			return result;
		}
	}
}
