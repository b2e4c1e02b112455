/*
 * Keeps, for each drive id, the list of media descriptions bound to it. Every access is serialized
 * on one lock, so binding, unbinding and listing can run from different threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class DescriptionBindings : IDescriptionBindings
    {
        private readonly object _objLocker = new object();

        private readonly Dictionary<Guid, List<MediaDescription>> _driveOnMediaDescriptionListMap =
            new Dictionary<Guid, List<MediaDescription>>();

        public void Bind(Guid driveId, MediaDescription mediaDescription)
        {
            lock (_objLocker)
            {
                if (!_driveOnMediaDescriptionListMap.TryGetValue(driveId,
                    out var mediaDescriptions))
                {
                    mediaDescriptions = new List<MediaDescription>();
                    _driveOnMediaDescriptionListMap.Add(driveId, mediaDescriptions);
                }

                // Duplicates are kept: binding the same description twice adds it twice, and one
                // Unbind call then removes only one of them.
                mediaDescriptions.Add(mediaDescription);
            }
        }

        public void Unbind(Guid driveId, MediaDescription mediaDescription)
        {
            lock (_objLocker)
            {
                if (!_driveOnMediaDescriptionListMap.TryGetValue(driveId, out var mediaDescriptions))
                {
                    // An unknown drive still gets an empty list registered here, so Unbind on it
                    // removes nothing but leaves an entry behind; GetMediaDescriptions does the
                    // same.
                    mediaDescriptions = new List<MediaDescription>();
                    _driveOnMediaDescriptionListMap.Add(driveId, mediaDescriptions);
                }

                mediaDescriptions.Remove(mediaDescription);
            }
        }

        public ReadOnlyCollection<MediaDescription> GetMediaDescriptions(
            Guid driveId)
        {
            lock (_objLocker)
            {
                if (!_driveOnMediaDescriptionListMap.TryGetValue(driveId, out var mediaDescriptions))
                {
                    mediaDescriptions = new List<MediaDescription>();
                    _driveOnMediaDescriptionListMap.Add(driveId, mediaDescriptions);
                }

                // The list is copied before it is wrapped, so callers get a snapshot that later
                // Bind or Unbind calls do not change and that can be read outside the lock.
                return new ReadOnlyCollection<MediaDescription>(mediaDescriptions.ToList());
            }
        }
    }
}
