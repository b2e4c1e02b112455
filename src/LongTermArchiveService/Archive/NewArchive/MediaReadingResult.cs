/*
 * Pairs the chunks returned by a read with the resulting stream status.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
	internal class MediaReadingResult
	{
		public MediaChunkWithDependencies[] Results;
		public MediaStreamStatuses MediaStreamStatus;
	}
}
