/*
 * Reports AlwaysOn for every channel without looking at the media description.
 */
using LongTermArchiveService.Archive.Config;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class ChannelArchiveModeProvider : IChannelArchiveModeProvider
    {
        private const ChannelArchiveModes DefaultArchiveMode = ChannelArchiveModes.AlwaysOn;
        public ChannelArchiveModes GetChannelArchiveMode(MediaDescription mediaDescription)
        {
            return DefaultArchiveMode;
        }
    }
}
