using System;

namespace LongTermArchiveService.Archive.Archiving
{
    using NewArchive;

    /// <summary>
    /// A record with init-only properties. Equality compares every property, and variants are made
    /// with `with` rather than by mutation.
    /// </summary>
    [Serializable]
    public record ArchiveFramesReceiverParams
    {
        /// <summary>
        /// The identifier of the group of cameras.
        /// </summary>
        public Guid GroupId { get; init; }
        
        /// <summary>
        /// The identifier of the camera.
        /// </summary>
        public Guid ChannelId { get; init; }

        /// <summary>
        /// The beginning of getting the video.
        /// </summary>
        public DateTime VideoStartTimeUtc { get; init; }

        /// <summary>
        /// The beginning of getting the sound.
        /// </summary>
        public DateTime SoundStartTimeUtc { get; init; }

        /// <summary>
        /// The identifier of the session group in the archive.
        /// </summary>
        public Guid SessionId { get; init; }

        /// <summary>
        /// Whether the reader should go forward.
        /// </summary>
        public bool IsForward { get; init; }

        /// <summary>
        /// The perceived playback speed.
        /// </summary>
        public double Speed { get; init; }

        /// <summary>
        /// Whether frames can be skipped.
        /// </summary>
        public bool CanSkipFrames { get; init; }

        /// <summary>
        /// Whether only I frames are forced.
        /// </summary>
        public bool ForceOnlyI { get; init; }

        /// <summary>
        /// Whether only one video frame should be sent.
        /// </summary>
        public bool OneVideoFrameOnly { get; init; }

        /// <summary>
        /// Search type for the new archive.
        /// </summary>
        public SearchTypes SearchType { get; init; }
    }
}
