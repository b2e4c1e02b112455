/*
 * Provides the shared part of a single-layer media reader: stream creation, fragment search across
 * files, and disposal. Derived classes supply file lookup and reader creation. All public work
 * runs under ObjLocker and first checks Disposed. Each created stream is tracked in _forDispose
 * and subscribed to DisposeHandler, which removes it, so Dispose can close the streams still
 * listed.
 */
using System.Collections.Generic;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Domain.Logging;
using LongTermArchiveService.Archive.Archiving.Helpers;

namespace LongTermArchiveService.Archive.NewArchive
{
	using System;
	using System.Diagnostics;

	internal abstract class OneThinningLayerMediaReaderBase : IMediaReader<MediaDescriptionInternal>, IFileReaderCreator, IFileNextGetter
	{
		private const int FindFragmentsTimeoutMs = 60000;

		private readonly MediaDescriptionInternal _mediaDescription;
		private readonly IFilesKeeper _filesKeeper;
		private readonly bool _needDeepLogging;
		/// <summary>
		/// Streams created here and not yet removed through DisposeHandler. The list is set to null
		/// once Dispose has closed them.
		/// </summary>
		private List<IMediaStream> _forDispose = new List<IMediaStream>();
		protected readonly object ObjLocker = new object();

		protected bool Disposed;

		protected OneThinningLayerMediaReaderBase(MediaDescriptionInternal mediaDescription, IFilesKeeper filesKeeper, bool needDeepLogging)
		{
			_mediaDescription = mediaDescription;
			_needDeepLogging = needDeepLogging;
			_filesKeeper = filesKeeper;
		}

		public MediaDescriptionInternal Description
		{
			get
			{
				if (Disposed)
				{
					throw new ObjectDisposedException("MediaReaderBase");
				}
				return _mediaDescription;
			}
		}

		public IMediaStream CreateStream(DateTime searchTimeUtc, SearchTypes searchType)
		{
			lock (ObjLocker)
			{
				if (Disposed)
				{
					throw new ObjectDisposedException("MediaReaderBase");
				}
				IPerfLog perfLog = new PerfLog(ArchiveLogger.DebugLog, _needDeepLogging);
				perfLog.Start("Beginning of reading oscitalization");
				IFileReaderCreator fileReaderCreator = this;
				IFileNextGetter fileNextGetter = this;
				// The reader passes itself as both the reader factory and the file navigator, so
				// the stream opens files through the derived class's overrides.
				var mediaStream = new OneThinningLayerMediaStream(searchTimeUtc, searchType, fileReaderCreator, fileNextGetter);
				mediaStream.DisposeEvent += DisposeHandler;
				_forDispose.Add(mediaStream);
				perfLog.Stop("End of read initialization.");
				return mediaStream;
			}
		}

		/// <summary>
		/// Метод ограничен временем и количеством фрагментов, по окончании поиска 
		/// пользователь может сделать обращение к движку, для уточнения временных границ.
		/// </summary>
		public List<RecordFragment> FindFragments(DateTime fromTimeUtc, DateTime toTimeUtc)
		{
			// Walks files starting from the first at or after fromTimeUtc. It stops at the first
			// of these: a file whose first saved time is after toTimeUtc, 60000 ms elapsed, 100000
			// fragments, or a file ID already seen, which marks a cycle in the file chain.
			lock (ObjLocker)
			{
				if (Disposed)
				{
					throw new ObjectDisposedException("MediaReaderBase");
				}
				var fragmentType = FragmentTypesHelper.GetFragmentType(Description);
				IPerfLog perfLog = new PerfLog(ArchiveLogger.DebugLog, _needDeepLogging);
				perfLog.Start($"Start reading fragments from {fromTimeUtc}, to {toTimeUtc} - UTC time");
				var result = new List<RecordFragment>();

				var file = TryFindFile(fromTimeUtc, SearchTypes.GreaterOrEqual);
				var foundedSetIds = new HashSet<Guid>();
				var canContinue = false;
				var finishedByTimeOut = false;
				var countFilesIterations = 0;
				var sw = new Stopwatch();
				sw.Start();
				while (file != null
					&& result.Count < 100000)
				{
					countFilesIterations++;
					if (file.File.FileHeader.FirstSaved.TimeUtc > toTimeUtc)
					{
						break;
					}

					if (sw.ElapsedMilliseconds > FindFragmentsTimeoutMs)
					{
						finishedByTimeOut = true;
						break;
					}
					var setId = file.File.FileInitializer.FileId;
					if (foundedSetIds.Contains(setId))
					{
						canContinue = true;
						break;
					}
					foundedSetIds.Add(setId);

					// Fragment lists kept by the files keeper are used when present. Otherwise the
					// file is opened just to read them and then closed, and a file that cannot be
					// opened contributes nothing.
					var fileLinks = _filesKeeper.TryGetFileLinks(file.IntPtr);
					var fragmentsInFile = new RecordFragmentInternal[]{};
					if (fileLinks == null)
					{
						using (var fileReader = TryCreateReader(file))
						{
							if (fileReader != null)
							{
                                fragmentsInFile = fileReader.GetFileLinks().Fragments;
							}
						}
					}
					else
					{
                        fragmentsInFile = fileLinks.Fragments;
					}
					foreach (var curent in fragmentsInFile)
					{
						if (curent.ToTimeUtc < fromTimeUtc || curent.FromTimeUtc > toTimeUtc)
						{
							continue;
						}
						// Overlapping fragments are clipped to the query. For example, 10:00–10:30
						// queried for 10:10–11:00 becomes 10:10–10:30, which
						// AddNewOrUpdateLastFragment then adds or merges into the last entry using
						// 3.
						var newFrom = fromTimeUtc > curent.FromTimeUtc ? fromTimeUtc : curent.FromTimeUtc;
						var newTo = toTimeUtc < curent.ToTimeUtc ? toTimeUtc : curent.ToTimeUtc;
						var newFragment = new RecordFragment(newFrom, newTo, fragmentType);
						FindFragmentsUtils.AddNewOrUpdateLastFragment(result, newFragment, 3d);
						// This break leaves only the inner loop; the outer while condition then
						// ends the search.
						if (result.Count == 100000)
						{
							break;
						}
					}
					file = TryFindNextFile(file);
				}
				perfLog.Stop($"Finish reading fragments from {fromTimeUtc}, to {toTimeUtc}, looked files={countFilesIterations}; finished by timeOut={finishedByTimeOut}; finished by Cycle={canContinue})");
				return result;
			}
		}

		/// <summary>
		/// Throws once the reader is disposed, so a stream disposed after its reader raises
		/// ObjectDisposedException here.
		/// </summary>
		public void DisposeHandler(IMediaStream mediaStream)
		{
			lock (ObjLocker)
			{
				if (Disposed)
				{
					throw new ObjectDisposedException("MediaReaderBase");
				}
				_forDispose.Remove(mediaStream);
			}
		}

		public abstract IFileReader TryCreateReader(DateTime dateTime, SearchTypes searchType);
		public abstract IFileReader TryCreateNextReader(FileWithPtr file);
		public abstract IFileReader TryCreatePrevReader(FileWithPtr file);
		protected abstract FileWithPtr TryFindFile(DateTime dateTime, SearchTypes searchType);
		public abstract FileWithPtr TryFindNextFile(FileWithPtr file);
		public abstract FileWithPtr TryFindPrevFile(FileWithPtr file);
		public abstract IFileReader TryCreateReader(FileWithPtr file);
		public abstract List<RecordFragment> FindFragmentsRude(DateTime queryTimeUtc);
		public abstract List<ArchiveDateTimeInterval> FindArchiveDateTimeIntervals(DateTime fromTimeUtc, DateTime toTimeUtc);

		public virtual void Dispose()
		{
			lock (ObjLocker)
			{
				if (Disposed)
				{
					return;
				}
				try
				{
					// The list shrinks only through DisposeHandler, so the loop ends only if each
					// stream's Dispose leads back to it. The lock is re-entrant on the same
					// thread, and Disposed is still false here, so the handler does not throw.
					while (_forDispose.Count > 0)
					{
						if (_forDispose[_forDispose.Count - 1] != null)
						{
							_forDispose[_forDispose.Count - 1].Dispose();
						}
					}
					_forDispose = null;
				}
				catch (Exception e)
				{
					// Any failure is logged, and the reader is still marked disposed.
					ArchiveLogger.ErrorLog.LogInfoException(e, "MEDIAREADERBASE.DISPOSE error.");
				}
				Disposed = true;
			}
		}
	}
}
