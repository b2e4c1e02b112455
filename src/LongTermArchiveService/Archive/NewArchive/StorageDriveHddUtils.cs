/*
 * Builds the on-disk paths for archive files, per-file indexes and folder indexes under a drive's
 * storage path, and parses the names found there back into ids. File paths nest as
 * storage/source/archive type/media type directory/folder/file. Index files live under the fixed
 * IndexesSubfolder, optionally in a per-folder subdirectory. Every Guid is written in "N" form, as
 * 32 hex digits with no hyphens, so TryParseGuid can read each name back.
 */
using System;
using System.Globalization;
using System.IO;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.Archiving.Helpers;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive;

internal static class StorageDriveHddUtils
{
    public const string IndexExtension = ".idx";
    public const string FolderIndexExtension = ".fidx";
    /// <summary>
    /// This is a fixed directory name directly under the storage path. StorageDriveHdd.GetSourceIds
    /// skips it so that it is not taken for a source folder.
    /// </summary>
    public const string IndexesSubfolder = "22228fe590fd4280850d55e218b34ebf";

    public static string GetFullName(IndexInitializer indexInitializer, string storagePath)
    {
        // Path.Combine drops empty segments, so an index with an empty FolderId lands at
        // storage/IndexesSubfolder/IndexId.idx with no folder level.
        return Path.Combine(storagePath, 
            IndexesSubfolder, 
            indexInitializer.FolderId == Guid.Empty ? string.Empty : indexInitializer.FolderId.ToString("N"), 
            indexInitializer.IndexId.ToString("N") + IndexExtension);
    }

    public static string GetFullName(IFileInitializer fileInitializer, string storagePath)
    {
        MediaDescriptionInternal description = fileInitializer.Description;
        MediaDescription mediaDescription = description.MediaDescription;
        // The archive file itself has no extension; its name is the bare FileId, which
        // TryParseGuid can read back.
        return Path.Combine(storagePath,
            mediaDescription.SrcId.ToString("N"),
            ((int)mediaDescription.ArchiveType).ToString(CultureInfo.InvariantCulture),
            new MediaTypeWithThinningLayer(mediaDescription.MediaType, description.ThinningLayer).DirectoryName,
            fileInitializer.FolderId.ToString("N"),
            fileInitializer.FileId.ToString("N"));
    }

    public static string GetFullName(FolderIndexInitializer folderIndexInitializer, string storagePath)
    {
        MediaDescription mediaDescription = folderIndexInitializer.Description.MediaDescription;
        // The folder index sits beside the folder directory of the same name, for example
        // .../FolderId.fidx next to .../FolderId/.
        return Path.Combine(storagePath,
            mediaDescription.SrcId.ToString("N"),
            ((int) mediaDescription.ArchiveType).ToString(CultureInfo.InvariantCulture),
            new MediaTypeWithThinningLayer(mediaDescription.MediaType, folderIndexInitializer.Description.ThinningLayer).DirectoryName,
            folderIndexInitializer.FolderId.ToString("N") + FolderIndexExtension);
    }


    public static bool TryParseGuid(string fileName, out Guid result)
    {
        try
        {
            // Takes a full path. The directory and the extension are stripped, so
            // ".../FolderId.fidx" parses to FolderId; a failure in the path call is logged and
            // returns false with an empty Guid.
            return Guid.TryParse(Path.GetFileNameWithoutExtension(fileName), out result);
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Error calling the Path.GetFileNameWithTextExtension function.");
            result = new Guid();
            return false;
        }
    }

    public static bool TryParseInt(string fileName, out int result)
    {
        try
        {
            // The last dot is treated as an extension, so a folder named "2.1" parses as 2.
            return int.TryParse(Path.GetFileNameWithoutExtension(fileName), out result);
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Error calling the Path.GetFileNameWithTextExtension function.");
            result = 0;
            return false;
        }
    }

    public static string GetFullName(MediaDescriptionInternal description, Guid folderId, string storagePath)
    {
        MediaDescription info = description.MediaDescription;

        return Path.Combine(storagePath,
            info.SrcId.ToString("N"),
            ((int)info.ArchiveType).ToString(CultureInfo.InvariantCulture),
            new MediaTypeWithThinningLayer(info.MediaType, description.ThinningLayer).DirectoryName,
            folderId.ToString("N"));
    }
}
