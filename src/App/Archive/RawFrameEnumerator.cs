/*
 * Walks an array of raw frames forward. The first frame is current before any MoveNext call, and
 * the walk stops at the last frame.
 */
using System;
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace App.Archive
{
    public class RawFrameEnumerator
    {
        private readonly RawFrameWrapper[] frames;
        private readonly bool isLooping;
        private int index;

        public RawFrameEnumerator(RawFrameWrapper[] frames, bool isLooping = false)
        {
            this.frames = frames;
            this.isLooping = isLooping;
        }

        public DateTime GetCurrentTimeStamp()
        {
            if (IsLooping())
            {
                // In looping mode the timestamp always comes from the last frame, whatever the
                // index.
                return frames[frames.Length - 1].TimeStamp;
            }
            return frames[index].TimeStamp;
        }

        public bool MoveNext()
        {
            // On an empty array this returns false, and reading the current frame or timestamp
            // then throws an index exception.
            if (index < frames.Length - 1)
            {
                index++;
                return true;
            }
            return false;
        }

        public RawFrameWrapper GetCurrentFrame()
        {
            return frames[index];
        }

        public bool IsLooping()
        {
            return isLooping;
        }
    }
}
