/*
 * Presents an archive split into thinning layers as a single media reader. Each query builds a
 * short-lived one-layer reader for every layer description, asks it, and combines the answers.
 * Streaming is handed to a stream type that moves between layers on its own.
 */
using System;
using System.Collections.Generic;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.Archiving.Helpers;

namespace LongTermArchiveService.Archive.NewArchive
{
	internal class MultiThinningLayersMediaReader : IMediaReader<MediaDescription>
	{
		private readonly MediaDescription _mediaDescription;
		private readonly IStorageContainer _storageContainer;
		private readonly bool _needDeepLogging;

		public MultiThinningLayersMediaReader(MediaDescription mediaDescription, IStorageContainer storageContainer, bool needDeeplogging = false)
		{
			_mediaDescription = mediaDescription;
			_storageContainer = storageContainer;
			_needDeepLogging = needDeeplogging;
		}

		public void Dispose()
		{
		}

		public MediaDescription Description
		{
			get
			{
				return _mediaDescription;
			}
		}

		/// <summary>
		/// The stream constructor throws ArchiveInternalException when no layer has a known minimum
		/// archive time. That case becomes an empty stream rather than an error.
		/// </summary>
		public IMediaStream CreateStream(DateTime searchTimeUtc, SearchTypes searchType)
		{
			try
			{
				return new MultiThinningLayersMediaStream(_mediaDescription, _storageContainer, searchTimeUtc, searchType, _needDeepLogging);
			}
			catch (ArchiveInternalException)
			{
				return new EmptyMultiThinningLayersMediaStream();
			}
		}

		/// <summary>
		/// Each layer's fragments are normalized separately with that layer's value and then
		/// appended. Fragments from different layers are therefore never merged with each other.
		/// </summary>
		public List<RecordFragment> FindFragments(DateTime fromTimeUtc, DateTime toTimeUtc)
		{
			var result = new List<RecordFragment>();
			foreach (IMediaReader<MediaDescriptionInternal> thinningLayerMediaReader in EnumerateOneLayerMediaReaders())
			{
				var oneThinningLayerFragments = thinningLayerMediaReader.FindFragments(fromTimeUtc, toTimeUtc);
				var onForThinningFragments = GetTimeBetweenFragmentsForLayer(thinningLayerMediaReader.Description);
				var normalizedFragments = FragmentsNormilizeHelper.NormalizeFragmentsList(oneThinningLayerFragments, onForThinningFragments);
				result.AddRange(normalizedFragments);
			} 
			return result;
		}

		public List<RecordFragment> FindFragmentsRude(DateTime queryTimeUtc)
		{
			var result = new List<RecordFragment>();
			foreach (IMediaReader<MediaDescriptionInternal> thinningLayerMediaReader in EnumerateOneLayerMediaReaders())
			{
				var oneThinningLayerFragments = thinningLayerMediaReader.FindFragmentsRude(queryTimeUtc);
				var onForThinningFragments = GetTimeBetweenFragmentsForLayer(thinningLayerMediaReader.Description);
				var normalizedFragments = FragmentsNormilizeHelper.NormalizeFragmentsList(oneThinningLayerFragments, onForThinningFragments);
				result.AddRange(normalizedFragments);
			} 
			return result;
		}

		/// <summary>
		/// Unlike the fragment queries, intervals from all layers are collected first and then
		/// normalized together as one list.
		/// </summary>
		public List<ArchiveDateTimeInterval> FindArchiveDateTimeIntervals(DateTime fromtTimeUtc, DateTime toTimeUtc)
		{
			var result = new List<ArchiveDateTimeInterval>();
			foreach (IMediaReader<MediaDescriptionInternal> thinningLayerMediaReader in EnumerateOneLayerMediaReaders())
			{
				var intreavls = thinningLayerMediaReader.FindArchiveDateTimeIntervals(fromtTimeUtc, toTimeUtc);
				result.AddRange(intreavls);
			} 
			result = FragmentsNormilizeHelper.NormalizeArchviveDateTimeIntervalsList(result);
			return result;
		}

		/// <summary>
		/// Each reader is disposed when the caller moves to the next item or leaves the loop, so a
		/// yielded reader must not be kept after its iteration.
		/// </summary>
		private IEnumerable<IMediaReader<MediaDescriptionInternal>> EnumerateOneLayerMediaReaders()
		{
			var mediaDescriptionsInternal = MediaDescriptionInternal.GetMediaDescriptionsInternal(_mediaDescription);
			foreach (var mediaDescriptionInternal in mediaDescriptionsInternal)
			{
				using (IMediaReader<MediaDescriptionInternal> oneThinningLayerMediaReader = new OneThinningLayerMediaReader(mediaDescriptionInternal, _storageContainer, _needDeepLogging))
				{
					yield return oneThinningLayerMediaReader;
				}
			}
		}

		/// <summary>
		/// Layer 0 gets 3 and every other layer gets 60. The value is passed as the second argument
		/// of NormalizeFragmentsList.
		/// </summary>
		private static double GetTimeBetweenFragmentsForLayer(MediaDescriptionInternal description)
		{
			return description.ThinningLayer == 0? 
				3d : 
				60d;
		}
	}
}
