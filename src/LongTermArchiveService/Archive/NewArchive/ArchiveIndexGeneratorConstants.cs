/*
 * Millisecond timings for index generation: a 30-second check interval and a 5-second file-closing
 * wait.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
  internal static class ArchiveIndexGeneratorConstants
  {
    public const double CheckIntervalMs = 30000.0;

    public const double WaitFileClosingMs = 5000.0;
  }
}
