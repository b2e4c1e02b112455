/*
 * File names for the archive's configuration, version, state, replication and old config files,
 * plus path properties for them. Path.Combine with one argument returns that argument unchanged,
 * so each path is just the bare file name. Such a relative path resolves against the process's
 * current working directory.
 */
namespace LongTermArchiveService.Archive;

public static class SysPaths
{
    public const String ArchiveCommonConfigFileName = "ArchiveSystem.xml";
    public const String ArchiveSystemVersionFileName = "ArchiveSystem.ver";
    public const String ArchiveSystemStateFileName = "ArchiveSystem.state";
    public const String ArchiveReplicationFileName = "ArchiveSystemReplication.xml";
    public const String ArchiveOldConfFileName = "ArchiveSystem.conf";

    public const String ArchiveLogicDriveConfigFileName = "ArchiveLogicDrive.xml";

    public static string ArchiveCommonConfigFilePath
    {
        get => Path.Combine(ArchiveCommonConfigFileName);
    }

    public static string ArchiveSystemVersionFilePath
    {
        get => Path.Combine(ArchiveSystemVersionFileName);
    }

    public static string ArchiveSystemStateFilePath
    {
        get => Path.Combine(ArchiveSystemStateFileName);
    }

    public static string ArchiveReplicationFilePath
    {
        get => Path.Combine(ArchiveReplicationFileName);
    }

    public static string ArchiveOldConfFilePath
    {
        get => Path.Combine(ArchiveOldConfFileName);
    }

    /// <summary>
    /// Returns only a folder name, with no parent directory joined in.
    /// </summary>
    public static string DefaultArchiveFolderName
    {
        get => "ArchiveServiceData";
    }
}
