/*
 * Abstracts one drive holding archive files and indexes. It hands out read and write streams for
 * files, archive indexes and folder indexes, deletes each of these, and reports free space, file
 * creation time and read-only mode. It enumerates stored files as a hierarchy: source ids, then
 * archive types per source, then media types with thinning layer, then file folders, then files.
 * Index folders and their indexes are listed separately.
 */
using System;
using System.Collections.Generic;
using LongTermArchiveService.Archive.Archiving.Helpers;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IStorageDrive
    {
        StorageDriveInfo StorageDriveInfo { get; }
        IExternalArchiveOccupiedSpace ExternalArchiveOccupiedSpace { get; }
        bool ReadonlyMode { get; }
        DateTime GetFileCreationTimeUtc(IFileInitializer fileInitializer);
        IReadStream CreateReadStream(IFileInitializer fileInitializer);
        IReadStream CreateReadStream(IndexInitializer indexInitializer);
        IWriteStream CreateWriteStream(IFileInitializer fileInitializer, long fileLength, bool isRepairing);
        IWriteStream CreateWriteStream(IndexInitializer indexInitializer, long fileLength);
        IWriteStream CreateWriteStream(FolderIndexInitializer folderIndexInitializer, long fileLength);
        /// <summary>
        /// The bool result and the fileDeletedNow out value are two separate outputs that callers
        /// read independently.
        /// </summary>
        bool TryDeleteFile(IFileInitializer fileInitializer, out bool fileDeletedNow);
        bool TryDeleteArchiveIndex(IndexInitializer indexInitializer);
        bool TryDeleteFolderIndex(FolderIndexInitializer folderIndexInitializer);
        bool TryGetAvailableSpaceInBytes(out long result);
        bool TryDeleteOldFolder(MediaDescriptionInternal description, Guid folderId);
        IEnumerable<Guid> GetSourceIds();
        IEnumerable<ArchiveTypes> GetArchiveTypes(Guid sourceId);
        IEnumerable<MediaTypeWithThinningLayer> GetMediaTypesWithThinningLayer(Guid sourceId, ArchiveTypes archiveType);
        /// <summary>
        /// Each level of the enumeration takes the keys of every level above it, so GetFiles needs
        /// the source, archive type, media type and folder id together.
        /// </summary>
        IEnumerable<Guid> GetFileFolders(Guid sourceId, ArchiveTypes archiveType, MediaTypeWithThinningLayer mediaType);
        IEnumerable<Guid> GetFiles(Guid sourceId, ArchiveTypes archiveType, MediaTypeWithThinningLayer mediaType, Guid folderId);
        IEnumerable<Guid> GetIndexFolders();
        IEnumerable<Guid> GetIndexes(Guid folderId);
    }
}
