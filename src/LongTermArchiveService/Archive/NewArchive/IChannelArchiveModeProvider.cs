/*
 * Resolves which channel archive mode applies to a media description.
 */
using LongTermArchiveService.Archive.Config;
using LongTermArchiveService.Archive.NewArchive;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IChannelArchiveModeProvider
  {
    ChannelArchiveModes GetChannelArchiveMode(MediaDescription mediaDescription);
  }
}
