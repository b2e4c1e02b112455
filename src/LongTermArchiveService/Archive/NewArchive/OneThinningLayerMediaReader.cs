/*
 * Binds the single-layer reader contract to a storage container. File lookup, neighbours, and
 * fragment and interval queries go to its files cache, and file readers are created by the
 * container.
 */
using System.Collections.Generic;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
	using System;

	internal class OneThinningLayerMediaReader : OneThinningLayerMediaReaderBase
	{
		private readonly IStorageContainer _storageContainer;

		public OneThinningLayerMediaReader(MediaDescriptionInternal mediaDescription, IStorageContainer storageContainer, bool needDeepLogging = false)
			: base(mediaDescription, storageContainer.FilesKeeper, needDeepLogging)
		{
			_storageContainer = storageContainer;
		}
		
		/// <summary>
		/// Tries the found file and then later files until one yields a reader. The loop continues
		/// while fewer than 60000 ms of Environment.TickCount have passed, or fewer than three
		/// files have been tried. Up to three files are therefore tried regardless of time. It
		/// returns null once files run out.
		/// </summary>
		public override IFileReader TryCreateReader(DateTime searchTimeUtc, SearchTypes searchType)
		{
			//Последовательно ищем заранее определенное количество раз
			//Запрос имеет таймаут
			var file = TryFindFile(searchTimeUtc, searchType);
			var start = Environment.TickCount;
			var i = 0;
			while (Environment.TickCount - start < 60000 || i < 3)
			{
				i++;
				if (file == null)
				{
					return null;
				}
				var reader = TryCreateReader(file);
				if (reader != null)
				{
					return reader;
				}
				file = TryFindNextFile(file);
			}
			return null;
		}

		/// <summary>
		/// Returns null when the cache has no next file; otherwise it returns the container's
		/// reader for that file. TryCreatePrevReader mirrors this backward.
		/// </summary>
		public override IFileReader TryCreateNextReader(FileWithPtr file)
		{
			var nextFile = TryFindNextFile(file);
			if (nextFile == null)
			{
				return null;
			}
			return TryCreateReader(nextFile);
		}

		public override IFileReader TryCreatePrevReader(FileWithPtr file)
		{
			var prevFile = TryFindPrevFile(file);
			if (prevFile == null)
			{
				return null;
			}
			return TryCreateReader(prevFile);
		}

		protected override FileWithPtr TryFindFile(DateTime dateTime, SearchTypes searchType)
		{
			return _storageContainer.FilesCache.TryFindFile(Description, dateTime, searchType);
		}

		public override FileWithPtr TryFindNextFile(FileWithPtr file)
		{
			return _storageContainer.FilesCache.TryNextFile(file);
		}

		public override FileWithPtr TryFindPrevFile(FileWithPtr file)
		{
			return _storageContainer.FilesCache.TryPrevFile(file);
		}

		public override IFileReader TryCreateReader(FileWithPtr file)
		{
			return _storageContainer.CreateFileReader(file);
		}

		public override List<RecordFragment> FindFragmentsRude(DateTime queryTimeUtc)
		{
			return _storageContainer.FilesCache.FindFragmentsRude(Description, queryTimeUtc);
		}

		public override List<ArchiveDateTimeInterval> FindArchiveDateTimeIntervals(DateTime fromTimeUtc, DateTime toTimeUtc)
		{
			return _storageContainer.FilesCache.FindArchiveDateTimeIntervals(Description, fromTimeUtc, toTimeUtc);
		}
	}
}
