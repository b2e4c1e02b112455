/*
 * Names of separate logs for reserving, applying configs, auto-update, archive actions, archive
 * server selects, license install, server update and the config storage server.
 */
namespace LongTermArchiveService.Archive
{
  public static class LogNames
  {
    public const string ReservingLogName = "Reserving";

    public const string ApplyConfigsLogName = "ApplyConfigs";

    public const string AutoUpdateLogName = "AutoUpdate";

    public const string ArchiveActionsLogName = "ArchiveActions";

    public const string ArchiveServerSelectsLogName = "ArchiveServerSelects";

    public const string LicenseInstallLogName = "LicenseInstall";

    public const string ServerUpdateLogName = "ServerUpdate";

    public const string ConfigStorageServerLogName = "ConfigStorage_Server";
  }
}
