/*
 * Pairs a media type with a resource number and derives the archive folder name for that pair.
 */
using LongTermArchiveService.Archive.NewArchive;

namespace App.Archive
{
	internal class ArchiveResources
	{
		public readonly MediaTypes MediaType;
		public readonly int ResourceNumber;

		/// <summary>
		/// The folder name of the media feed.
		/// </summary>
		public string FolderName
		{
			get
			{
				// Type value 2 with number 3 gives "2.3"; a number of 0 or less gives just "2".
				return ResourceNumber > 0
					? string.Format("{0}.{1}", (int)MediaType, ResourceNumber)
					: string.Format("{0}", (int)MediaType);
			}
		}

		public ArchiveResources(MediaTypes mediaType, int resourceNumber)
		{
			MediaType = mediaType;
			ResourceNumber = resourceNumber;
		}
	}
}
