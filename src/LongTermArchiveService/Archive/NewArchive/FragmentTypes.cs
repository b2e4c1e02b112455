/*
 * Serializable fragment kinds: normal, two thinning levels, and motion detection.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
  [Serializable]
  public enum FragmentTypes
  {
    Normal = 0,
    Thinning = 1,
    ExtraThinning = 2,
    MotionDetection = 3
  }
}
