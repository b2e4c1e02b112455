/*
 * Keeps an in-memory index of archive files per ring, of logic drives by id, of files grouped by
 * the hour-file DbId in their headers, of channel config (name and archive types), and of each
 * channel's last saved file and time for picture and sound. Every public member takes the single
 * _objLocker, and members that return collections hand out copies. A ring must be added with
 * AddRing before AddFile, ContainsFile, DeleteFile or GetFiles use it, since those index the ring
 * maps directly, and the file's logic drive must be added before AddFile. AddFile only appends, so
 * the per-ring and per-DbId lists are in start-time order only after SortFiles, and the time
 * searches walk them in stored order.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.Archiving
{
	/// <summary>
	/// Репозитарий информации об файлах (AVI и DXD).
	/// Содержит список архивных (AVI и DXD) файлов.
	/// </summary>
	[KostilBigFileTestIgnore]
	public class FilesInfoRepository
	{
		private readonly IArchiveDrivesService _archiveDrivesService;

		public FilesInfoRepository(IArchiveDrivesService archiveDrivesService)
		{
			_archiveDrivesService = archiveDrivesService;
		}

		#region Поля

		private int _lastTicksGetDbFileSize;

		/// <summary>
		/// Guards every collection and field below; a new member that reads or changes them must
		/// take this lock too.
		/// </summary>
		private readonly object _objLocker = new();

		/// <summary>
		/// Список ringId.
		/// </summary>
		private readonly List<Guid> _ringIds = new();
		/// <summary>
		/// Словарь ringId-guid-файл.
		/// </summary>
		private readonly Dictionary<Guid, Dictionary<Guid, ArchiveFile>> _ringIdToGuidToFileMap = new();

		/// <summary> Словарь ringId - ArchiveLogicDrive. </summary>
		private readonly Dictionary<Guid, ArchiveLogicDrive> _guidToLogicDriveMap = new();

		/// <summary> Словарь dbId полного файла часа - ArchiveFile. </summary>
		private readonly Dictionary<Guid, List<ArchiveFile>> _dbIdToSortedFiles = new();
		/// <summary>
		/// Словарь отсортированных списков ringId-отсортированный список архивных (AVI и DXD) файлов.
		/// </summary>
		private readonly Dictionary<Guid, List<ArchiveFile>> _ringIdToSortedFilesListDictionary = new();
		/// <summary> Словарь канал - имя канала из конфига. </summary>
		private readonly Dictionary<Guid, string> _channelToNameConfigMap = new();
		/// <summary> Словарь канал - тип канала из конфига. </summary>
		private readonly Dictionary<Guid, List<ArchiveChannelType>> _channelToArchiveChannelTypeMap = new();
		/// <summary> Словарь канал - последний файл по записанному кадру. </summary>
		private readonly Dictionary<Guid, Guid> _lastSavedFileMap = new();
		/// <summary> Словарь канал - время последней записи. </summary>
		private readonly Dictionary<Guid, DateTime> _lastSavedTimeMap = new();
		/// <summary> Словарь канал - последний файл по записанному звуку. </summary>
		private readonly Dictionary<Guid, Guid> _lastSoundSavedFileMap = new();
		/// <summary> Словарь канал - время последней записи звука. </summary>
		private readonly Dictionary<Guid, DateTime> _lastSoundSavedTimeMap = new();

		/// <summary> Время последней записи кадра. </summary>
		private DateTime _lastSavedFrameTime = DateTimeUtils.MinDateTime;
		#endregion


		#region Свойства
		/// <summary> Список ringId. </summary>
		public List<Guid> RingIds
		{
			get
			{
				lock (_objLocker)
				{
					// The copy lets callers iterate after the lock is released, and changes to it
					// do not reach the repository.
					return new List<Guid>(_ringIds);
				}
			}
		}
		#endregion

		/// <summary>
		/// Keeps, per channel and frame type, the file and time of the newest write, moving only
		/// forward. Example: stored 10:00, a call with 09:59 is ignored, a call with 10:01 replaces
		/// both file and time.
		/// </summary>
		public void UpdateChannelLastSavedTime(Guid srcId, DateTime lastTime, Guid lastFileId, FrameTypes frameType)
		{
			lock (_objLocker)
			{
				// _lastSavedFrameTime is the maximum over all channels and frame types, and is
				// raised before the switch, so it moves even for frame types the switch does not
				// handle.
				if (_lastSavedFrameTime < lastTime)
				{
					_lastSavedFrameTime = lastTime;
				}

				switch (frameType)
				{
					case FrameTypes.Picture:
						// The first record for a channel is stored whatever its time; the early
						// return still leaves the lock through the lock block.
						if (!_lastSavedFileMap.ContainsKey(srcId))
						{
							_lastSavedFileMap.Add(srcId, lastFileId);
							_lastSavedTimeMap.Add(srcId, lastTime);
							return;
						}
						else
						{
							// The comparison is strict, so a second write with exactly the same
							// time keeps the earlier file id.
							if (_lastSavedTimeMap[srcId] < lastTime)
							{
								_lastSavedFileMap[srcId] = lastFileId;
								_lastSavedTimeMap[srcId] = lastTime;
							}
						}
						break;
					case FrameTypes.Sound:
						if (!_lastSoundSavedFileMap.ContainsKey(srcId))
						{
							_lastSoundSavedFileMap.Add(srcId, lastFileId);
							_lastSoundSavedTimeMap.Add(srcId, lastTime);
							return;
						}
						else
						{
							if (_lastSoundSavedTimeMap[srcId] < lastTime)
							{
								_lastSoundSavedFileMap[srcId] = lastFileId;
								_lastSoundSavedTimeMap[srcId] = lastTime;
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// Walks the ring's list from index 0 and returns the first non-null time from a file
		/// header, so it is the earliest file's time only once SortFiles has ordered the list. An
		/// unknown ring or no match gives null.
		/// </summary>
		public DateTime? GetFirstIndependentFrameTime(Guid ringId, Guid srcId, FrameTypes frameType)
		{
			lock (_objLocker)
			{
				if (_ringIdToSortedFilesListDictionary.ContainsKey(ringId))
				{
					for (var i = 0; i < _ringIdToSortedFilesListDictionary[ringId].Count; i++)
					{
						var result = _ringIdToSortedFilesListDictionary[ringId][i].FileHeader.GetFirstIndependentFrameDateTime(srcId, frameType);
						if (result != null)
						{
							return result;
						}
					}
					return null;
				}
			}
			return null;
		}

		/// <summary>
		/// Guid.Empty means the channel has no record for this frame type, or the frame type is
		/// neither picture nor sound.
		/// </summary>
		public Guid GetLastSavedFileId(Guid srcId, FrameTypes frameType)
		{
			lock (_objLocker)
			{
				switch (frameType)
				{
					case FrameTypes.Picture:
						if (_lastSavedFileMap.ContainsKey(srcId))
						{
							return _lastSavedFileMap[srcId];
						}
						break;
					case FrameTypes.Sound:
						if (_lastSoundSavedFileMap.ContainsKey(srcId))
						{
							return _lastSoundSavedFileMap[srcId];
						}
						break;
				}
				return Guid.Empty;
			}
		}

		/// <summary>
		/// Resolves the channel's last saved file through GetFile and asks its header for the
		/// channel's last frame position. The header's overall LastFramePosition or
		/// LastSoundFramePosition must have a value first; null comes back if the record, the file
		/// (for example after DeleteFile), the header or a position is absent.
		/// </summary>
		public ArchivePos GetLastSavedArchivePos(Guid srcId, FrameTypes frameType)
		{
			lock (_objLocker)
			{
				switch (frameType)
				{
					case FrameTypes.Picture:
						if (_lastSavedFileMap.ContainsKey(srcId))
						{
							// GetFile takes _objLocker again; C# lock is re-entrant on the same
							// thread, so this nested call does not block.
							var file = GetFile(_lastSavedFileMap[srcId]);
							if (file != null && file.FileHeader != null)
							{
								if (file.FileHeader.LastFramePosition.HasValue)
								{
									var filePosition = file.FileHeader.GetLastFramePosition(srcId, frameType);
									if (filePosition.HasValue)
									{
										return new ArchivePos(file.Id, filePosition.Value);
									}
								}
							}
						}
						break;
					case FrameTypes.Sound:
						if (_lastSoundSavedFileMap.ContainsKey(srcId))
						{
							var file = GetFile(_lastSoundSavedFileMap[srcId]);
							if (file != null && file.FileHeader != null)
							{
								if (file.FileHeader.LastSoundFramePosition.HasValue)
								{
									var filePosition = file.FileHeader.GetLastFramePosition(srcId, frameType);
									if (filePosition.HasValue)
									{
										return new ArchivePos(file.Id, filePosition.Value);
									}
								}
							}
						}
						break;
				}
				return null;
			}
		}

		/// <summary>
		/// Null means no write has been recorded for this channel and frame type.
		/// </summary>
		public DateTime? GetLastSavedTime(Guid srcId, FrameTypes frameType)
		{
			lock (_objLocker)
			{
				switch (frameType)
				{
					case FrameTypes.Picture:
						if (_lastSavedTimeMap.ContainsKey(srcId))
						{
							return _lastSavedTimeMap[srcId];
						}
						break;
					case FrameTypes.Sound:
						if (_lastSoundSavedTimeMap.ContainsKey(srcId))
						{
							return _lastSoundSavedTimeMap[srcId];
						}
						break;
				}
				return null;
			}
		}

		/// <summary>
		/// Lists channels with a last-saved record; any other frame type leaves the switch and
		/// throws ArgumentException after the lock is released.
		/// </summary>
		public List<Guid> GetSavedChannels(FrameTypes frameType)
		{
			lock (_objLocker)
			{
				switch (frameType)
				{
					case FrameTypes.Picture:
						return new List<Guid>(_lastSavedFileMap.Keys);
					case FrameTypes.Sound:
						return new List<Guid>(_lastSoundSavedFileMap.Keys);
				}
			}
			throw new ArgumentException();
		}

		/// <summary>
		/// The name is stored only on a channel's first call and later names are ignored, while
		/// archive types accumulate without duplicates. Example: a second call with a new name and
		/// a new type keeps the first name but adds the type.
		/// </summary>
		public void InsertOrUpdateConfigChannel(Guid srcId, string chName, ArchiveChannelType archiveChannelType)
		{
			lock (_objLocker)
			{
				if (!_channelToNameConfigMap.ContainsKey(srcId))
				{
					_channelToNameConfigMap.Add(srcId, chName);
				}
				var archiveChannelTypeList = new List<ArchiveChannelType>();
				if (!_channelToArchiveChannelTypeMap.TryGetValue(srcId, out archiveChannelTypeList))
				{
					archiveChannelTypeList = new List<ArchiveChannelType>();
					_channelToArchiveChannelTypeMap.Add(srcId, archiveChannelTypeList);
				}
				if (!archiveChannelTypeList.Contains(archiveChannelType))
				{
					archiveChannelTypeList.Add(archiveChannelType);
				}
			}
		}

		public bool IsContainsConfigChannel(Guid srcId)
		{
			lock (_objLocker)
			{
				return _channelToNameConfigMap.ContainsKey(srcId);
			}
		}

		/// <summary>
		/// Unknown channels give an empty string, not null.
		/// </summary>
		public string GetChannelName(Guid srcId)
		{
			lock (_objLocker)
			{
				if (!_channelToNameConfigMap.ContainsKey(srcId))
				{
					return string.Empty;
				}
				return _channelToNameConfigMap[srcId];
			}
		}

		public string GetChannelNameAndReservedStatus(Guid srcId)
		{
			lock (_objLocker)
			{
				if (!_channelToNameConfigMap.ContainsKey(srcId))
				{
					return string.Empty;
				}
				return _channelToNameConfigMap[srcId];
			}
		}

	/// <summary>
	/// Serializes each drive's config under the lock; a failure on one drive is logged and the loop
	/// goes on, so true can come back even when some drives failed. False is returned only when
	/// something outside the inner try throws.
	/// </summary>
	public bool WriteLogicDriveConfigs()
	{
		try
		{
			lock (_objLocker)
			{
				foreach (var logicDrive in _guidToLogicDriveMap.Values)
				{
					try
					{
						logicDrive.archiveLogicDriveConfig.Serialize();
					}
					catch (Exception ex)
					{
						CynobexLogMgr.LogException(ex, "");
					}
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			CynobexLogMgr.LogException(ex, "");
			return false;
		}
	}

		/// <summary>
		/// An unknown channel is treated as Main; otherwise the first type registered for it wins.
		/// Lists in the type map always get one type added when created, so FirstOrDefault finds a
		/// value here.
		/// </summary>
		public ArchiveChannelType GetChannelArchiveType(Guid srcId)
		{
			lock (_objLocker)
			{
				if (!_channelToArchiveChannelTypeMap.ContainsKey(srcId))
				{
					return ArchiveChannelType.Main;
				}
				return _channelToArchiveChannelTypeMap[srcId].FirstOrDefault();
			}
		}

		public List<Guid> GetConfigChannels()
		{
			lock (_objLocker)
			{
				return new List<Guid>(_channelToNameConfigMap.Keys);
			}
		}

		/// <summary>
		/// Builds a new list of the channels whose registered types include the given one, in
		/// dictionary order.
		/// </summary>
		public List<Guid> GetConfigChannels(ArchiveChannelType archiveChannelType)
		{
			lock (_objLocker)
			{
				var result = new List<Guid>();
				foreach (KeyValuePair<Guid, List<ArchiveChannelType>> item in _channelToArchiveChannelTypeMap)
				{
					if (item.Value.Contains(archiveChannelType))
					{
						result.Add(item.Key);
					}
				}
				return result;
			}
		}

		#region Методы для работы с кольцами

		/// <summary>
		/// Добавить кольцо.
		/// </summary>
		public void AddRing(Guid ringId)
		{
			// Repeat calls for the same ring change nothing; the empty file map and list are what
			// AddFile, ContainsFile, DeleteFile and GetFiles index without checking.
			lock (_objLocker)
			{
				if (!_ringIds.Contains(ringId))
				{
					_ringIds.Add(ringId);
				}
				if (!_ringIdToGuidToFileMap.ContainsKey(ringId))
				{
					_ringIdToGuidToFileMap.Add(ringId, new Dictionary<Guid, ArchiveFile>());
				}
				if (!_ringIdToSortedFilesListDictionary.ContainsKey(ringId))
				{
					_ringIdToSortedFilesListDictionary.Add(ringId, new List<ArchiveFile>());
				}
			}
		}

		/// <summary>
		/// Проверить наличие кольца.
		/// </summary>
		public bool ContainsRing(Guid ringId)
		{
			lock (_objLocker)
			{
				return _ringIds.Contains(ringId);
			}
		}
		#endregion

		#region Методы для работы с логическими дисками

		/// <summary>
		/// Добавить логический диск.
		/// </summary>
		public void AddLogicDrive(ArchiveLogicDrive logicDrive)
		{
			// A null drive throws inside the lock; a drive whose id is already present is ignored,
			// so the first instance stays.
			lock (_objLocker)
			{
				if (logicDrive == null)
				{
					throw new ArgumentNullException();
				}

				if (!_guidToLogicDriveMap.ContainsKey(logicDrive.archiveLogicDriveConfig.ArchiveLogicDriveId))
				{
					_guidToLogicDriveMap.Add(logicDrive.archiveLogicDriveConfig.ArchiveLogicDriveId, logicDrive);
				}
			}
		}

		/// <summary>
		/// Удалить логический диск.
		/// </summary>
		public void DeleteLogicDrive(Guid logicDriveId)
		{
			// Only the drive entry goes; its files stay in the ring maps, so later AddFile for
			// them throws and DeleteFile skips the byte adjustment.
			lock (_objLocker)
			{
				if (_guidToLogicDriveMap.ContainsKey(logicDriveId))
				{
					_guidToLogicDriveMap.Remove(logicDriveId);
				}
			}
		}

		/// <summary>
		/// Проверить наличие логического диска.
		/// </summary>
		public bool ContainsLogicDrive(Guid logicDriveId)
		{
			lock (_objLocker)
			{
				return _guidToLogicDriveMap.ContainsKey(logicDriveId);
			}
		}

		/// <summary>
		/// Получить диск по guid.
		/// </summary>
		public bool TryGetLogicDrive(Guid logicDriveId, out ArchiveLogicDrive logicDrive)
		{
			lock (_objLocker)
			{
				return _guidToLogicDriveMap.TryGetValue(logicDriveId, out logicDrive);
			}
		}

		/// <summary>
		/// Получить список логических дисков.
		/// </summary>
		public List<ArchiveLogicDrive> GetLogicDrives()
		{
			lock (_objLocker)
			{
				return _guidToLogicDriveMap.Values.ToList();
			}
		}

		#endregion

		#region Методы для работы с файлами

		/// <summary>
		/// Добавить файл.
		/// </summary>
		public void AddFile(Guid ringId, ArchiveFile file)
		{
			// Needs a registered ring (else the indexer throws KeyNotFoundException), a registered
			// logic drive (else GardalorException) and a non-null FileHeader. A file id already in
			// the ring is ignored, so its length is counted once.
			lock (_objLocker)
			{
				if (file == null)
				{
					throw new ArgumentNullException();
				}

				if (!_guidToLogicDriveMap.ContainsKey(file.FileHeader.LogicDriveId))
				{
					throw new GardalorException(string.Format("Failed to add a file ({0}), becauseThe file added is incorrect log.disk ({1}).", file.Id, file.FileHeader.LogicDriveId));
				}

				if (!_ringIdToGuidToFileMap[ringId].ContainsKey(file.Id))
				{
					_ringIdToGuidToFileMap[ringId].Add(file.Id, file);
					// Appended at the end without sorting; SortFiles must run before the order is
					// relied on.
					_ringIdToSortedFilesListDictionary[ringId].Add(file);
					// DeleteFile subtracts the same length, so TotalBytes tracks the files added
					// through this repository while the drive stays registered.
					_guidToLogicDriveMap[file.FileHeader.LogicDriveId].TotalBytes += file.FileLength;
					if (!_dbIdToSortedFiles.ContainsKey(file.FileHeader.DbId))
					{
						_dbIdToSortedFiles.Add(file.FileHeader.DbId, new List<ArchiveFile>());
					}
					_dbIdToSortedFiles[file.FileHeader.DbId].Add(file);
				}
			}
		}

		/// <summary>
		/// Проверить наличие файла.
		/// </summary>
		public bool ContainsFile(Guid ringId, Guid fileId)
		{
			lock (_objLocker)
			{
				return _ringIdToGuidToFileMap[ringId].ContainsKey(fileId);
			}
		}

		/// <summary>
		/// Удалить файл.
		/// </summary>
		public void DeleteFile(Guid ringId, Guid fileId)
		{
			// An unknown ring throws KeyNotFoundException; an unknown file id does nothing.
			lock (_objLocker)
			{
				if (_ringIdToGuidToFileMap[ringId].ContainsKey(fileId))
				{
					// The byte total and the sorted list are updated while the file is still in
					// the map, because both read it from there; removing the map entry first would
					// make these lookups fail.
					if (_guidToLogicDriveMap.ContainsKey(_ringIdToGuidToFileMap[ringId][fileId].FileHeader.LogicDriveId))
					{
						_guidToLogicDriveMap[_ringIdToGuidToFileMap[ringId][fileId].FileHeader.LogicDriveId].TotalBytes -= _ringIdToGuidToFileMap[ringId][fileId].FileLength;
					}
					_ringIdToSortedFilesListDictionary[ringId].Remove(_ringIdToGuidToFileMap[ringId][fileId]);
					_ringIdToGuidToFileMap[ringId].Remove(fileId);
					// Every DbId group is scanned, not only the file's own, and the first match in
					// each is removed; when a group has no match the loop ends with i equal to
					// Count and nothing is removed. Emptied groups stay in the dictionary.
					foreach (var item in _dbIdToSortedFiles.Values)
					{
						var i = 0;
						for (i = 0; i < item.Count; i++)
						{
							if (item[i].Id == fileId)
							{
								break;
							}
						}
						if (i < item.Count)
						{
							item.RemoveAt(i);
						}
					}
				}
			}
		}

		/// <summary>
		/// Получить отсортированный список файлов.
		/// </summary>
		/// <param name="dbId">Id файла часа в базе.</param>
		public List<ArchiveFile> GetSortedFiles(Guid dbId)
		{
			// An unknown DbId gives an empty list; the copy is in start-time order only after
			// SortFiles.
			lock (_objLocker)
			{
				List<ArchiveFile> orig;
				_dbIdToSortedFiles.TryGetValue(dbId, out orig);
				if (orig == null)
				{
					orig = new List<ArchiveFile>();
				}
				List<ArchiveFile> result = new List<ArchiveFile>();
				foreach (var item in orig)
				{
					result.Add(item);
				}
				return result;
			}
		}
		/// <summary>
		/// Отыскать ближайший по времени файл.
		/// </summary>
		/// <param name="forward">Направление поиска: вперед - с конца, назад - с начала.</param>
		public ArchiveFile FindFileNearestByTime(Guid ringId, Guid srcId, DateTime time, bool forward, FrameTypes frameType)
		{
			// Both directions walk the ring's list from the last file back to the first, skip
			// files without a header maximum time, and return at once when the channel's first and
			// last frame times in a file enclose the time. Otherwise the candidate left at the end
			// is returned.
			lock (_objLocker)
			{
				if (!_ringIdToSortedFilesListDictionary.ContainsKey(ringId))
				{
					return null;
				}

				ArchiveFile candidate = null;
				switch (frameType)
				{
					case FrameTypes.Picture:
						if (forward)
						{
							for (var i = _ringIdToSortedFilesListDictionary[ringId].Count - 1; i >= 0; i--)
							{
								var file = _ringIdToSortedFilesListDictionary[ringId][i];
								var maxTime = file.FileHeader.MaxDateTime;
								if (!maxTime.HasValue)
								{
									continue;
								}
								// Example, forward, list sorted A then B with channel frames A
								// 09:00–09:30 and B 10:00–10:30 and header maxima equal to these,
								// time 09:45: B becomes the candidate as it ends after 09:45 but
								// starts later; at A the maximum 09:30 is before 09:45 and a
								// candidate exists, so the loop stops and B, the file after the
								// gap, is returned.
								if (maxTime < time && candidate != null)
								{
									break;
								}
								var lastTime = file.FileHeader.GetLastFrameDateTime(srcId, frameType);
								// With no candidate yet, the newest file holding any frame of the
								// channel is kept as a fallback even if it ends before the time.
								if (lastTime.HasValue && (lastTime >= time || candidate == null))
								{
									candidate = file;
									var firstTime = file.FileHeader.GetFirstFrameDateTime(srcId, frameType);
									// A missing first time makes the lifted comparison false, so
									// such a file is kept as the candidate but not returned here.
									if (lastTime >= time && firstTime <= time)
									{
										return candidate;
									}
								}
							}
						}
						else
						{
							for (var i = _ringIdToSortedFilesListDictionary[ringId].Count - 1; i >= 0; i--)
							{
								var file = _ringIdToSortedFilesListDictionary[ringId][i];
								var maxTime = file.FileHeader.MaxDateTime;
								if (!maxTime.HasValue)
								{
									continue;
								}
								// The else branch is reached only when a candidate already exists
								// and this file ends before the time.
								if (maxTime >= time || candidate == null)
								{
									var lastFrameTime = file.FileHeader.GetLastFrameDateTime(srcId, frameType);
									if (lastFrameTime == null)
									{
										continue;
									}
									if (lastFrameTime >= time || candidate == null)
									{
										candidate = _ringIdToSortedFilesListDictionary[ringId][i];
										var firstFrameTime = file.FileHeader.GetFirstFrameDateTime(srcId, frameType);
										if (firstFrameTime == null)
										{
											continue;
										}
										if (lastFrameTime < time)
										{
											continue;
										}
										if (firstFrameTime <= time)
										{
											return candidate;
										}
									}
								}
								else
								{
									// Example, backward, same files and time 09:45: B becomes the
									// candidate, then at A the else branch replaces it with the
									// channel's last saved file if that file is in this ring, and
									// the loop stops. GetLastSavedFileId re-enters the same lock.
									var guid = GetLastSavedFileId(srcId, frameType);
									if (guid != Guid.Empty && _ringIdToGuidToFileMap[ringId].ContainsKey(guid))
									{
										candidate = _ringIdToGuidToFileMap[ringId][guid];
									}
									break;
								}
							}
						}
						break;
					// Same steps as the picture branch, but the coarse filter uses the header's
					// sound maximum time.
					case FrameTypes.Sound:
						if (forward)
						{
							for (var i = _ringIdToSortedFilesListDictionary[ringId].Count - 1; i >= 0; i--)
							{
								var file = _ringIdToSortedFilesListDictionary[ringId][i];
								var maxTime = file.FileHeader.MaxSoundDateTime;
								if (!maxTime.HasValue)
								{
									continue;
								}
								if (maxTime < time && candidate != null)
								{
									break;
								}
								var lastTime = file.FileHeader.GetLastFrameDateTime(srcId, frameType);
								if (lastTime.HasValue && (lastTime >= time || candidate == null))
								{
									candidate = file;
									var firstTime = file.FileHeader.GetFirstFrameDateTime(srcId, frameType);
									if (lastTime >= time && firstTime <= time)
									{
										return candidate;
									}
								}
							}
						}
						else
						{
							for (var i = _ringIdToSortedFilesListDictionary[ringId].Count - 1; i >= 0; i--)
							{
								var file = _ringIdToSortedFilesListDictionary[ringId][i];
								var maxTime = file.FileHeader.MaxSoundDateTime;
								if (!maxTime.HasValue)
								{
									continue;
								}
								if (maxTime >= time || candidate == null)
								{
									var lastFrameTime = file.FileHeader.GetLastFrameDateTime(srcId, frameType);
									if (lastFrameTime == null)
									{
										continue;
									}
									if (lastFrameTime >= time || candidate == null)
									{
										candidate = _ringIdToSortedFilesListDictionary[ringId][i];
										var firstFrameTime = file.FileHeader.GetFirstFrameDateTime(srcId, frameType);
										if (firstFrameTime == null)
										{
											continue;
										}
										if (lastFrameTime < time)
										{
											continue;
										}
										if (firstFrameTime <= time)
										{
											return candidate;
										}
									}
								}
								else
								{
									var guid = GetLastSavedFileId(srcId, frameType);
									if (guid != Guid.Empty && _ringIdToGuidToFileMap[ringId].ContainsKey(guid))
									{
										candidate = _ringIdToGuidToFileMap[ringId][guid];
									}
									break;
								}
							}
						}
						break;
				}
				// Null comes back for an unknown ring, when no file holds the channel, or for a
				// frame type with no case above.
				return candidate;
			}
		}
		/// <summary>
		/// Сортировать файлы.
		/// </summary>
		private static int CompareArchiveFiles(ArchiveFile file1, ArchiveFile file2)
		{
			// A file without a header or start time compares as greater than one with a start
			// time, so such files drift toward the end; two such files compare as equal.
			if ((file1.FileHeader == null) || !file1.FileHeader.MinDateTime.HasValue)
			{
				return ((file2.FileHeader == null) || !file2.FileHeader.MinDateTime.HasValue) ? 0 : 1;
			}
			if ((file2.FileHeader == null) || !file2.FileHeader.MinDateTime.HasValue)
			{
				return -1;
			}
			// Both start times have values at this point, so the lifted == and < compare plain
			// times. List.Sort is not stable, so files with equal start times may change places
			// between sorts.
			if (file1.FileHeader.MinDateTime == file2.FileHeader.MinDateTime)
			{
				return 0;
			}

			if (file1.FileHeader.MinDateTime < file2.FileHeader.MinDateTime)
			{
				return -1;
			}

			return 1;
		}

		/// <summary>
		/// Отсортировать список файлов.
		/// </summary>
		public void SortFiles()
		{
			// Sorts every ring list and every DbId group in place by header start time; lists
			// already handed out by GetSortedFiles are copies and keep their old order.
			lock (_objLocker)
			{
				foreach (var item in _ringIdToSortedFilesListDictionary)
				{
					item.Value.Sort(CompareArchiveFiles);
				}

				foreach (var item in _dbIdToSortedFiles.Values)
				{
					item.Sort(CompareArchiveFiles);
				}
			}
		}

		/// <summary>
		/// Получить список файлов в кольце.
		/// </summary>
		public List<ArchiveFile> GetFiles(Guid ringId)
		{
			lock (_objLocker)
			{
				// Returns the ring's files in dictionary order, not sorted; an unknown ring throws
				// KeyNotFoundException.
				return new List<ArchiveFile>(_ringIdToGuidToFileMap[ringId].Values);
			}
		}

		/// <summary>
		/// Получить файл по его Id.
		/// </summary>
		public ArchiveFile GetFile(Guid fileId)
		{
			// Scans every ring's map and returns the first non-null match, or null when no ring
			// holds the id; the cost grows with the number of rings.
			lock (_objLocker)
			{
				foreach (var item in _ringIdToGuidToFileMap.Values)
				{
					ArchiveFile f;
					if (item.TryGetValue(fileId, out f))
					{
						if (f != null)
						{
							return f;
						}
					}
				}
				return null;
			}
		}

		#endregion

	}
}
