/*
 * Hands out read tokens, either without a limit or waiting up to a timeout.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IConcurentReadLimiter
  {
    ReadToken Take();

    ReadToken Take(int timeoutMs);
  }
}
