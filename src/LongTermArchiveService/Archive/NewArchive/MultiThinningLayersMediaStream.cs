/*
 * Streams media across thinning layers by holding one single-layer reader and stream at a time,
 * replacing both when the read position belongs to another layer. Layer choice uses each layer's
 * minimum archive time from the files cache. A time is served by the lowest-numbered layer whose
 * data starts at or before it. Reading forward moves to a lower layer once its data begins, and
 * reading backward moves to a higher layer when the current one runs out. Read fills up to
 * ReadCount by calling itself again.
 */
using System.Collections.Generic;
using System.Linq;

namespace LongTermArchiveService.Archive.NewArchive
{
	using System;

	internal class MultiThinningLayersMediaStream : IMediaStream
	{
		private readonly IStorageContainer _storageContainer;
		private readonly MediaDescription _mediaDescription;
		private readonly bool _needDeepLogging;
		
		/// <summary>
		/// Payload time of the last chunk accepted into a result. It anchors the backward search
		/// after a switch to a higher layer and is default(DateTime) until a chunk is accepted.
		/// </summary>
		private DateTime _lastFrameTime;
		
		private IMediaReader<MediaDescriptionInternal> _currentMediaReaderInternal;
		private IMediaStream _currentMediaStreamInternal;

		public MultiThinningLayersMediaStream(MediaDescription mediaDescription, 
			IStorageContainer storageContainer, 
			DateTime searchTimeUtc, SearchTypes searchType, bool needDeepLogging = false)
		{
			_mediaDescription = mediaDescription;
			_storageContainer = storageContainer;
			_needDeepLogging = needDeepLogging;
			// Only layers with a known minimum archive time are considered. Having none at all is
			// signalled by the exception, which the reader turns into an empty stream.
			var layersInfo = GetThinningLayerInfos();
			var nearestInfo = GetNearestThinningLayerInfo(layersInfo, searchTimeUtc);
			if (nearestInfo == null)
			{
				throw new ArchiveInternalException("No one archive thinning layers for reading");
			}
			SwithToAnotherThinningLayer(nearestInfo.MediaDescriptionInternal, searchTimeUtc, searchType);
		}

		public void Dispose()
		{
			ClearCurrentLayerResources();
		}

		/// <summary>
		/// Reads from the current layer and keeps chunks until one belongs to another layer. If a
		/// backward read hit the end, it switches upward. It then tops up the count from whichever
		/// layer is now current.
		/// </summary>
		public MediaChunkWithDependencies[] Read(MediaReadParams readParams, out MediaStreamStatuses status)
		{
			var readedChunksFromCurrentThinningLayer = _currentMediaStreamInternal.Read(readParams, out status);
			var thinningLayerInfos = GetThinningLayerInfos();
			var result = new List<MediaChunkWithDependencies>();
			TrySwitchToLesserThinningLayer(result, readedChunksFromCurrentThinningLayer, thinningLayerInfos, readParams);
			if (!readParams.ReadForward)
			{
				if (ShouldSwitchToGreaterThinningLayer(readedChunksFromCurrentThinningLayer, status))
				{
					var switched = SwitchToGreaterThinningLayer(thinningLayerInfos, readParams);
					if (!switched)
					{
						return result.ToArray();
					}
				}
			}
			ContinueReading(readParams, result, ref status);

			return result.ToArray();
		}

		/// <summary>
		/// Example: layer 0 starts at 10:00 and layer 1 at 08:00. For 09:00, layer 0 is skipped and
		/// layer 1 is returned. If every layer starts after the time, the earliest-starting layer
		/// is used, with the lower number winning ties. Returns null only for an empty list.
		/// </summary>
		private ThinningLayerInfo GetNearestThinningLayerInfo(List<ThinningLayerInfo> thinningLayersInfo, DateTime searchTimeUtc)
		{
			var layersInfoCopyAndSorted = new List<ThinningLayerInfo>(thinningLayersInfo);
			layersInfoCopyAndSorted.Sort(CompareByThinningLayer);
			foreach (var thinningLayerInfo in layersInfoCopyAndSorted)
			{
				if (thinningLayerInfo.MinArchiveTime <= searchTimeUtc)
				{
					return thinningLayerInfo;
				}
			}
			var layersInfoCopyAndSlySorted = new List<ThinningLayerInfo>(thinningLayersInfo);
			layersInfoCopyAndSlySorted.Sort(CompareByMinArchiveTimeAndLayer);
			return layersInfoCopyAndSlySorted.FirstOrDefault();
		}

		/// <summary>
		/// Picks the lowest-numbered layer above the current one and reopens it just before
		/// _lastFrameTime with SearchTypes.Less. Returns false when no higher layer exists.
		/// </summary>
		private bool SwitchToGreaterThinningLayer(List<ThinningLayerInfo> thinningLayerInfos, MediaReadParams readParams)
		{
			var thinningLayerInfosSorted = new List<ThinningLayerInfo>(thinningLayerInfos);
			thinningLayerInfosSorted.Sort(CompareByThinningLayer);
			foreach (var thinningLayerInfo in thinningLayerInfosSorted)
			{
				var curLayer = _currentMediaReaderInternal.Description.ThinningLayer;
				var nextLayer = thinningLayerInfo.MediaDescriptionInternal.ThinningLayer;
				var isNextLayerLesser = nextLayer > curLayer;
				var canSwitch = !readParams.ReadForward && isNextLayerLesser;
				if (canSwitch)
				{
					SwithToAnotherThinningLayer(thinningLayerInfo.MediaDescriptionInternal, _lastFrameTime, SearchTypes.Less);
					return true;
				}
			}
			return false;
		}

		private static bool ShouldSwitchToGreaterThinningLayer(MediaChunkWithDependencies[] readedChunksFromCurrentThinningLayer, MediaStreamStatuses status)
		{
			var needSwitchLayer = readedChunksFromCurrentThinningLayer.Length == 0 && status == MediaStreamStatuses.ReachEndOfArchive;
			return needSwitchLayer;
		}

		/// <summary>
		/// On the first chunk that may not be added, it switches to the nearest layer, opened at
		/// that layer's minimum archive time. The rest of the batch is dropped, and the follow-up
		/// read continues from the new layer.
		/// </summary>
		private void TrySwitchToLesserThinningLayer(List<MediaChunkWithDependencies> result, 
			MediaChunkWithDependencies[] readedChunksFromCurrentThinningLayer,
			List<ThinningLayerInfo> thinningLayerInfos, MediaReadParams readParams)
		{
			foreach (var mediaChunkWithDependencis in readedChunksFromCurrentThinningLayer)
			{
				var chunkTimeUtc = mediaChunkWithDependencis.Chunk.MediaChunk.FrameInfo.PayloadTimeUtc;
				var nearestInfo = GetNearestThinningLayerInfo(thinningLayerInfos, chunkTimeUtc);
				if (!CanAddChunkToCurrentResult(readParams, nearestInfo))
				{
					SwithToAnotherThinningLayer(nearestInfo.MediaDescriptionInternal, nearestInfo.MinArchiveTime, SearchTypes.GreaterOrEqual);
					return;
				}
				result.Add(mediaChunkWithDependencis);
				UpdateLastReadFrameTime(result);
			}
		}
		
		private void SwithToAnotherThinningLayer(MediaDescriptionInternal mediaDescriptionInternal,
			DateTime searchTimeUtc, SearchTypes searchTypes)
		{
			ClearCurrentLayerResources();
			_currentMediaReaderInternal = new OneThinningLayerMediaReader(mediaDescriptionInternal, _storageContainer, _needDeepLogging);
			_currentMediaStreamInternal = _currentMediaReaderInternal.CreateStream(searchTimeUtc, searchTypes);
		}

		/// <summary>
		/// Reading forward, a chunk is refused only if its time maps to another layer description
		/// whose number is not higher than the current one. Reading backward, every chunk is
		/// accepted, so the caller never switches to a lower layer in that direction.
		/// </summary>
		private bool CanAddChunkToCurrentResult(
			MediaReadParams readParams,
			ThinningLayerInfo nearestInfo)
		{
			if (nearestInfo == null)
			{
				return true;
			}
			var currentLayer = _currentMediaReaderInternal.Description.ThinningLayer;
			var nearestLayer = nearestInfo.MediaDescriptionInternal.ThinningLayer;
			return nearestInfo.MediaDescriptionInternal.Equals(_currentMediaReaderInternal.Description) //chunk from current layer (independent or not)
				|| currentLayer < nearestLayer //chunk from greater layer
				|| !readParams.ReadForward; //reading backward
		}

		/// <summary>
		/// Example: ReadCount 10 with 4 chunks kept asks for 6 more through a recursive Read, which
		/// can switch layers again. A forward read that reached the end, or a result that is
		/// already full, stops here.
		/// </summary>
		private void ContinueReading(MediaReadParams readParams, List<MediaChunkWithDependencies> alreadyReadChunks, ref MediaStreamStatuses status)
		{
			if (status == MediaStreamStatuses.ReachEndOfArchive && readParams.ReadForward)
			{
				return;
			}
			if (readParams.ReadCount - alreadyReadChunks.Count <= 0)
			{
				return;
			}
			var localReadParam = new MediaReadParams
			{
				OnlyIndependent = readParams.OnlyIndependent,
				ReadCount = readParams.ReadCount - alreadyReadChunks.Count,
				ReadForward = readParams.ReadForward,
				SkipTimeBetweenIndependentMs = readParams.SkipTimeBetweenIndependentMs
			};
			var restChunks = Read(localReadParam, out status);
			alreadyReadChunks.AddRange(restChunks);
		}

		private List<ThinningLayerInfo> GetThinningLayerInfos()
		{
			var mediaDescriptionsInternal = MediaDescriptionInternal.GetMediaDescriptionsInternal(_mediaDescription);
			var result = new List<ThinningLayerInfo>();
			foreach (var mediaDescriptionInternal in mediaDescriptionsInternal)
			{
				if (TryGetMinArchiveTime(mediaDescriptionInternal, out var archiveTime))
				{
					result.Add(new ThinningLayerInfo(mediaDescriptionInternal, archiveTime));
				}
			}
			return result;
		}

		/// <summary>
		/// Disposes the stream before its reader. A null field is skipped by using.
		/// </summary>
		private void ClearCurrentLayerResources()
		{
			using (_currentMediaStreamInternal) { }
			using (_currentMediaReaderInternal) { }
		}

		private bool TryGetMinArchiveTime(MediaDescriptionInternal mediaDescriptionInternal, out DateTime minArchiveTime)
		{
			return _storageContainer.FilesCache.TryGetMinArchiveTime(mediaDescriptionInternal, out minArchiveTime);
		}

		private void UpdateLastReadFrameTime(List<MediaChunkWithDependencies> result)
		{
			if (!result.Any())
			{
				return;
			}
			_lastFrameTime = result.Last().Chunk.MediaChunk.FrameInfo.PayloadTimeUtc;
		}

		private static int CompareByThinningLayer(ThinningLayerInfo x, ThinningLayerInfo y)
		{
			return x.MediaDescriptionInternal.ThinningLayer.CompareTo(y.MediaDescriptionInternal.ThinningLayer);
		}

		private static int CompareByMinArchiveTimeAndLayer(ThinningLayerInfo x, ThinningLayerInfo y)
		{
			var minArchiveTimeCompare = x.MinArchiveTime.CompareTo(y.MinArchiveTime);
			if (minArchiveTimeCompare != 0)
			{
				return minArchiveTimeCompare;
			}
			return CompareByThinningLayer(x, y);
		}
	}
}
