/*
 * Pairs a frame source with the timestamp it was given; both are fixed at construction.
 */
using System;

namespace App.Archive
{
    internal class DatedFrameSource
    {
        public readonly FrameSource2 Source;
        public readonly DateTime Timestamp;

        public DatedFrameSource(FrameSource2 source, DateTime timestamp)
        {
            Source = source;
            Timestamp = timestamp;
        }
    }
}
