/*
 * Binds and unbinds media descriptions to drives by drive id, and returns a read-only collection
 * of the descriptions bound to a drive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IDescriptionBindings
  {
    void Bind(Guid driveId, MediaDescription mediaDescription);
    void Unbind(Guid driveId, MediaDescription mediaDescription);

    ReadOnlyCollection<MediaDescription> GetMediaDescriptions(Guid driveId);
  }
}
