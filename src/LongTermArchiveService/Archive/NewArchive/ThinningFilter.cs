/*
 * Decides for each chunk whether to keep it under the thinning rule for its media description. A
 * disabled rule passes every chunk. An enabled rule drops dependent chunks and passes an
 * independent chunk only when at least 1/RequiredFps seconds have passed since the last chunk that
 * passed for that description. The last passed time is kept per description in a concurrent
 * dictionary.
 */
using System;
using System.Collections.Concurrent;

namespace LongTermArchiveService.Archive.NewArchive
{
	internal class ThinningFilter
	{
		/// <summary>
		/// Sets a floor for RequiredFps, so zero or negative values give a 1e8 second interval
		/// instead of a division by zero.
		/// </summary>
		private const double Epsilon = 1e-8;

		public ThinningFilter(IThinningRuleProvider thinningRuleProvider)
		{
			if (thinningRuleProvider == null)
				throw new ArgumentNullException("thinningRuleProvider");

			_thinningRuleProvider = thinningRuleProvider;
			_lastPassedFilterChunkTime = new ConcurrentDictionary<MediaDescriptionInternal, DateTime>();
		}

		public bool IsChunkPassedFilter(ChunkSoftInfo chunkSoftInfo)
		{
			var mediaDescriptionInternal = chunkSoftInfo.MediaDescriptionInternal;
			var thinningRule = _thinningRuleProvider.GetThinningRule(mediaDescriptionInternal);
			if (!thinningRule.RuleEnabled)
				return true;

			// Correcting thinning behavior:
			// - filtering only keyframes for thinning
			if (chunkSoftInfo.IsDependent)
				return false;

			var isChunkPassFilter = IsChunkPassedByFpsFilter(mediaDescriptionInternal, thinningRule, chunkSoftInfo);
			return isChunkPassFilter;
		}

		private bool IsChunkPassedByFpsFilter(MediaDescriptionInternal mediaDescriptionInternal,
			ThinningRule thinningRule, ChunkSoftInfo chunkSoftInfo)
		{
			DateTime dateTimeUtc;
			// The first chunk seen for a description always passes and starts the timing.
			if (!_lastPassedFilterChunkTime.TryGetValue(mediaDescriptionInternal, out dateTimeUtc)) {
				ProcessPassedFilterChunk(mediaDescriptionInternal, chunkSoftInfo);
				return true;
			}

			// For example, RequiredFps 2 gives 0.5 s, and chunks at 0.0, 0.3 and 0.6 s pass the
			// first and third. The gap is measured from the last passed chunk, so a chunk older
			// than that chunk gets a negative gap and is dropped.
			var minIntervalSec = 1.0 / Math.Max(thinningRule.RequiredFps, Epsilon);
			var isChunkPassFilter = (chunkSoftInfo.ChunkTimeUtc - dateTimeUtc).TotalSeconds >= minIntervalSec;
			if (isChunkPassFilter)
				ProcessPassedFilterChunk(mediaDescriptionInternal, chunkSoftInfo);

			return isChunkPassFilter;
		}

		private void ProcessPassedFilterChunk(MediaDescriptionInternal mediaDescriptionInternal,
			ChunkSoftInfo chunkSoftInfo)
		{
			_lastPassedFilterChunkTime[mediaDescriptionInternal] = chunkSoftInfo.ChunkTimeUtc;
		}

		private readonly IThinningRuleProvider _thinningRuleProvider;
		private readonly ConcurrentDictionary<MediaDescriptionInternal, DateTime> _lastPassedFilterChunkTime;
	}
}
