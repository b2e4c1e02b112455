/*
 * Groups two readonly callback delegates: one takes no arguments, and the other takes a Guid, a
 * MediaTypes value and an int.
 */
using LongTermArchiveService.Archive.NewArchive;
using System;

namespace ArchiveCore
{
  public class ArchiveCallbacks
  {
    public readonly Action OnCompleted;
    public readonly Action<Guid, MediaTypes, int> OnArchiveCreated;

    /// <summary>
    /// Both delegates are stored exactly as passed in, and a null argument is not rejected.
    /// </summary>
    public ArchiveCallbacks(Action onCompleted, Action<Guid, MediaTypes, int> onArchiveCreated)
    {
      OnCompleted = onCompleted;
      OnArchiveCreated = onArchiveCreated;
    }
  }
}
