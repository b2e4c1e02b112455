/*
 * Holds what the file creator needs to start a new archive file: the media description with its
 * thinning layer, and the payload time of the first frame that will go into it.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    class FileCreationInfo
    {
        public readonly MediaDescriptionInternal MediaDescriptionInternal;
        public readonly DateTime FirstFrameTimeInFile;

        public FileCreationInfo(MediaDescriptionInternal mediaDescriptionInternal, DateTime firstFrameTimeInFile)
        {
            MediaDescriptionInternal = mediaDescriptionInternal;
            FirstFrameTimeInFile = firstFrameTimeInFile;
        }
    }
}
