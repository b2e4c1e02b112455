/*
 * Builds on-disk paths for index, payload, fragment and drive folder files under a given root, and
 * parses Guid or integer ids back out of file names. Stream-based paths share one layout: root,
 * stream id, channel number, a folder name from stream type and variant, then the folder or file
 * id.
 */
using System;
using System.Globalization;
using System.IO;
namespace ArchiveCore
{
    internal static class ArchivePathBuilder
    {
        public static string BuildIndexFilePath(IndexFileKey info, string parentPath)
        {
            // Guids are written in "N" form, 32 hex digits without hyphens; an empty GroupId gives
            // an empty segment, which Path.Combine omits, so ungrouped index files sit directly
            // under the fixed folder.
            return Path.Combine(parentPath, "22228fe590fd4280850d55e218b34ebf", info.GroupId == Guid.Empty ? string.Empty : info.GroupId.ToString("N"), info.FileId.ToString("N") + ".idx");
        }

        public static string BuildPayloadFilePath(ArchiveFileRef payload, string parentPath)
        {
            var description = payload.Description;
            var driveDescription = description.StreamDescription;
            // The result equals BuildDriveFilePath(payload.Description, payload.FolderId,
            // parentPath) with the file id, without an extension, as one more segment.
            return Path.Combine(parentPath, driveDescription.StreamId.ToString("N"), ((int)driveDescription.Channel).ToString(CultureInfo.InvariantCulture), new DriveFolderName(driveDescription.StreamType, description.Variant).ToFolderName(), payload.FolderId.ToString("N"), payload.FileId.ToString("N"));
        }

        public static string BuildFragmentFilePath(ArchiveDescriptor indexFile, string parentPath)
        {
            var driveDescription = indexFile.Description.StreamDescription;
            return Path.Combine(parentPath, driveDescription.StreamId.ToString("N"), ((int)driveDescription.Channel).ToString(CultureInfo.InvariantCulture), new DriveFolderName(driveDescription.StreamType, indexFile.Description.Variant).ToFolderName(), indexFile.FragmentId.ToString("N") + ".fidx");
        }

        public static bool TryParseGuidFileName(string indexFileName, out Guid fileId)
        {
            try
            {
                // Only the bare name is parsed, as directory and extension are stripped first; if
                // that step throws, the error is logged and false is returned with Guid.Empty.
                return Guid.TryParse(Path.GetFileNameWithoutExtension(indexFileName), out fileId);
            }
            catch (Exception ex)
            {
                ArchiveServices.ErrorReporter.LogError(ex, "Error calling the Path.GetFileNameWithTextExtension function.");
                fileId = Guid.Empty;
                return false;
            }
        }

        public static bool TryParseIntFileName(string indexFileName, out int index)
        {
            try
            {
                // Works like the Guid parser: a name such as "12.fidx" yields 12, and a throwing
                // name lookup is logged and yields false with 0.
                return int.TryParse(Path.GetFileNameWithoutExtension(indexFileName), out index);
            }
            catch (Exception ex)
            {
                ArchiveServices.ErrorReporter.LogError(ex, "Error calling the Path.GetFileNameWithTextExtension function.");
                index = 0;
                return false;
            }
        }

        public static string BuildDriveFilePath(ArchiveDescription description, Guid folderId, string keyframesPath)
        {
            var driveDescription = description.StreamDescription;
            return Path.Combine(keyframesPath, driveDescription.StreamId.ToString("N"), ((int)driveDescription.Channel).ToString(CultureInfo.InvariantCulture), new DriveFolderName(driveDescription.StreamType, description.Variant).ToFolderName(), folderId.ToString("N"));
        }
    }
}
