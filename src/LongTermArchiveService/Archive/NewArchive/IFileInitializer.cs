/*
 * Identifies a file by its media description and its drive, folder and file ids.
 */
using LongTermArchiveService.Archive.NewArchive;
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IFileInitializer
  {
    MediaDescriptionInternal Description { get; }
    Guid DriveId { get; }
    Guid FolderId { get; }
    Guid FileId { get; }
  }
}
