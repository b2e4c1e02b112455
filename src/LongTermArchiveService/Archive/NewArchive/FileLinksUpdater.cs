/*
 * Tracks where and when data was written into one archive file, updated after every chunk write.
 * It keeps an updated FileHeader, a coarse index of independent-frame positions
 * (IndependentLinks), and continuous time ranges (Fragments). FileWriterBase calls Update with
 * each chunk's start position, reads FileHeader to rewrite the file record, and passes both arrays
 * to the files keeper. Links and fragments merge entries that are less than 3 seconds apart, so
 * both arrays grow with elapsed recording time rather than with frame count.
 */
using System;
using System.Linq;

namespace LongTermArchiveService.Archive.NewArchive
{
    class FileLinksUpdater
    {
        public RecordFragmentInternal[] Fragments;
        public TimePositionPair[] IndependentLinks;
        public FileHeader FileHeader;
        /// <summary>
        /// Cleared by the first UpdateSaveTimes call, so FirstSaved gets its file position only
        /// once.
        /// </summary>
        private bool _isFirstUpdate = true;

        public FileLinksUpdater(FileHeader fileHeader)
        {
            Fragments = new RecordFragmentInternal[0];
            IndependentLinks = new TimePositionPair[0];
            FileHeader = fileHeader;
        }

        /// <summary>
        /// Header times are recorded for every chunk, but only independent chunks add links. Every
        /// chunk extends or opens a fragment.
        /// </summary>
        public void Update(bool isDependent,
            DateTime savedPayloadTimeUtc, long savedFilePosition)
        {
            UpdateSaveTimes(isDependent, savedPayloadTimeUtc, savedFilePosition);
            UpdateSaveFragments(savedPayloadTimeUtc);
        }

        void UpdateSaveTimes(bool isDependent, DateTime savedPayloadTimeUtc, long savedFilePosition)
        {
            var timePositionPair = new TimePositionPair(savedPayloadTimeUtc, savedFilePosition);
            // On the first write, FirstSaved keeps the header's time but takes the position of the
            // first chunk.
            if (_isFirstUpdate)
            {
                FileHeader = new FileHeader(
                    new TimePositionPair(FileHeader.FirstSaved.TimeUtc, savedFilePosition),
                    FileHeader.LastSaved,
                    FileHeader.FileLength,
                    FileHeader.PrevFileId,
                    FileHeader.NextFileId,
                    FileHeader.DeepnessInfo);
            }
            _isFirstUpdate = false;
            FileHeader = new FileHeader(
                FileHeader.FirstSaved,
                timePositionPair, 
                FileHeader.FileLength, 
                FileHeader.PrevFileId,
                FileHeader.NextFileId,
                FileHeader.DeepnessInfo);
            // Dependent frames can't be a starting point for reading, so they are never indexed as
            // links.
            if (isDependent)
            {
                return;
            }

            var links = IndependentLinks;
            int links_length = links.Length;
            // The first two independent frames are always appended, because merging compares
            // against the second-to-last link.
            if (links_length < 2)
            {
                AddNewLink(links_length, timePositionPair);
                return;
            }
            // The new link is compared with the second-to-last entry, not the last one. If they
            // are under 3 s apart, the last entry is moved forward to the newest frame. Example:
            // links at 0 s and 1 s, then a frame at 2 s: 2 s from 0 s, so it replaces the 1 s
            // link, giving [0, 2]. A frame at 4 s is 4 s from 0 s, so it is appended, giving [0,
            // 2, 4].
            var timeDifference = links[links.Length - 2].TimeUtc - savedPayloadTimeUtc;
            if (Math.Abs(timeDifference.TotalSeconds) < 3)
            {
                links[links.Length - 1] = timePositionPair;
            }
            else
            {
                AddNewLink(links_length, timePositionPair);
            }
        }

        private void UpdateSaveFragments(DateTime payloadTimeUtc)
        {
            var fragments = Fragments;
            if (fragments.Length < 1)
            {
                AddNewFragment(payloadTimeUtc);
                return;
            }
            var lastFragment = fragments.Last();
            // A frame within 3 s of the last fragment's end stretches that fragment to the frame's
            // time. A larger gap starts a new zero-length fragment. Example: a fragment from
            // 10:00:00 to 10:00:05 and a frame at 10:00:07 gives 10:00:00–10:00:07; a frame at
            // 10:00:09 opens a new fragment instead.
            var timeDifference = lastFragment.ToTimeUtc - payloadTimeUtc;
            if (Math.Abs(timeDifference.TotalSeconds) < 3)
            {
                fragments[fragments.Length - 1] = new RecordFragmentInternal(fragments.Last().FromTimeUtc, payloadTimeUtc);
            }
            else
            {
                AddNewFragment(payloadTimeUtc);
            }
        }

        /// <summary>
        /// Appends by copying into a new array one longer and replacing the field.
        /// </summary>
        private void AddNewLink(int pairsCount, TimePositionPair timePositionPair)
        {
            var newLinks = new TimePositionPair[pairsCount + 1];
            Array.Copy(IndependentLinks, newLinks, pairsCount);
            newLinks[pairsCount] = timePositionPair;
            IndependentLinks = newLinks;
        }

        private void AddNewFragment(DateTime savedPayloadTimeUtc)
        {
            var fragments = Fragments;
            var newFragments = new RecordFragmentInternal[fragments.Length + 1];
            Array.Copy(fragments, newFragments, fragments.Length);
            newFragments[^1] = new RecordFragmentInternal(savedPayloadTimeUtc, savedPayloadTimeUtc);
            Fragments = newFragments;
        }
    }
}
