/*
 * File extensions for archive headers, header copies, SQLite databases and their journals, and the
 * name of the replication temp folder.
 */
namespace LongTermArchiveService.Archive.Archiving
{
  internal static class PathsAndExtensions
  {
    internal const string ArchiveFileHeaderExtension = "hdr";

    internal const string ArchiveFileHeaderCopyExtension = "copy.hdr";

    internal const string ArchiveFileSQLiteExtension = "db3";

    internal const string ArchiveFileSQLiteJournalExtension = "db3 - journal";

    internal const string ReplicationTempFolderName = "replication";
  }
}
