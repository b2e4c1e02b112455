/*
 * Pairs a map from file initializers to the ids of the one or two indexes each file belongs to
 * with the list of loaded indexes, and finds an index by id.
 */
using System;
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
	internal class ArchiveIndexesHolder
	{
		public readonly FileInitializerDictionary<ArchiveIndexesList> FileToIndexMap;
		public readonly List<ArchiveIndex> ArchiveIndexes;

		public ArchiveIndexesHolder(FileInitializerDictionary<ArchiveIndexesList> fileToIndexMap,
			List<ArchiveIndex> archiveIndexes)
		{
			FileToIndexMap = fileToIndexMap;
			ArchiveIndexes = archiveIndexes;
		}

		/// <summary>
		/// Does a linear search by id; an unknown id throws instead of returning null.
		/// </summary>
		public ArchiveIndex GetIndex(Guid indexId)
		{
			foreach (var index in ArchiveIndexes)
				if (index.IndexInitializer.IndexId.Equals(indexId))
					return index;

			throw new ArchiveInternalException("Did not find the index with a given GUID");
		}
	}
}
