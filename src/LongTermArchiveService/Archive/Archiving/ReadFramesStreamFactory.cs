/*
 * Builds the frame stream for one frame type: each call returns a new ArchiveReadFramesStream for
 * the given channel, start time, archive type and search type.
 */
using System;

namespace LongTermArchiveService.Archive.Archiving
{
    public class ReadFramesStreamFactory
    {
        public static IReadFramesStream CreateReadFramesStream(
            FrameTypes frameType, 
            Guid channelId,
            DateTime startTimeUtc,
            NewArchive.ArchiveTypes archiveType,
            NewArchive.SearchTypes searchType)
        {
            return new ArchiveReadFramesStream(frameType, channelId, startTimeUtc, archiveType, searchType);
        }
    }
}
