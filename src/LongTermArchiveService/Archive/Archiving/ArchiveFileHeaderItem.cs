/*
 * Mutable per-source record, keyed by SrcId, that holds a channel name and type, nullable file
 * positions and timestamps for frames and sound frames, and first and last times for faces, index,
 * moving objects and events. The type does no checks or computation; its callers fill it in. Null
 * in a nullable member means no value has been set. This keeps an unset position distinct from
 * offset 0 and an unset time distinct from DateTime.MinValue.
 */
using System;
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace LongTermArchiveService.Archive.Archiving
{
    /// <summary>
    /// With [Serializable] and private backing fields, formatters that honor the attribute store
    /// these fields by name. Renaming or removing one therefore changes how existing serialized
    /// data maps onto the type.
    /// </summary>
    [Serializable]
    [KostilBigFileTestIgnore]
    public class ArchiveFileHeaderItem
    {
        private Guid srcId;
        /// <summary>
        /// chName stays null until assigned, because the constructor sets only srcId.
        /// </summary>
        private string chName;
        private ArchiveChannelType archiveChannelType;
        /// <summary>
        /// Each position is paired with the DateTime field after it, but nothing here keeps the two
        /// in step; a caller can set one and leave the other null.
        /// </summary>
        private Int64? firstFramePosition;
        private DateTime? firstFrameDateTime;
        private Int64? firstIndependentFramePosition;
        private DateTime? firstIndependentFrameDateTime;
        private Int64? lastFramePosition;
        private DateTime? lastFrameDateTime;
        /// <summary>
        /// lastFrameId and lastSoundFrameId are the only non-nullable frame members. They hold
        /// FrameId's default until set, and that cannot be told apart from a deliberately assigned
        /// default.
        /// </summary>
        private FrameId lastFrameId;
        /// <summary>
        /// The sound members mirror the frame members above one for one and are set independently
        /// of them.
        /// </summary>
        private Int64? firstSoundFramePosition;
        private DateTime? firstSoundFrameDateTime;
        private Int64? firstSoundIndependentFramePosition;
        private DateTime? firstSoundIndependentFrameDateTime;
        private Int64? lastSoundFramePosition;
        private DateTime? lastSoundFrameDateTime;
        private FrameId lastSoundFrameId;
        /// <summary>
        /// The face, index, moving object and event members hold times only, with no file
        /// positions. Nothing here checks that a first time is not later than its last time.
        /// </summary>
        private DateTime? firstFaceTime;
        private DateTime? lastFaceTime;
        private DateTime? firstIndexTime;
        private DateTime? lastIndexTime;
        private DateTime? firstMovingObjectTime;
        private DateTime? lastMovingObjectTime;
        private DateTime? firstEventDateTime;
        private DateTime? lastEventDateTime;


        public Guid SrcId
        {
            get { return srcId; }
            set { srcId = value; }
        }
        public string ChName
        {
            get { return chName; }
            set { chName = value; }
        }
        public ArchiveChannelType ArchiveChannelType
        {
            get { return archiveChannelType; }
            set { archiveChannelType = value; }
        }
        public Int64? FirstFramePosition
        {
            get { return firstFramePosition; }
            set { firstFramePosition = value; }
        }
        public DateTime? FirstFrameDateTime
        {
            get { return firstFrameDateTime; }
            // The setter assigns the value as given, with no check against FirstFramePosition or
            // LastFrameDateTime.
            set
            {
                firstFrameDateTime = value;
            }
        }
        public Int64? FirstIndependentFramePosition
        {
            get { return firstIndependentFramePosition; }
            set { firstIndependentFramePosition = value; }
        }
        public DateTime? FirstIndependentFrameDateTime
        {
            get { return firstIndependentFrameDateTime; }
            set
            {
                firstIndependentFrameDateTime = value;
            }
        }
        public Int64? LastFramePosition
        {
            get { return lastFramePosition; }
            set { lastFramePosition = value; }
        }
        public DateTime? LastFrameDateTime
        {
            get { return lastFrameDateTime; }
            set
            {
                lastFrameDateTime = value;
            }
        }
        public FrameId LastFrameId
        {
            get { return lastFrameId; }
            set { lastFrameId = value; }
        }
        public Int64? FirstSoundFramePosition
        {
            get { return firstSoundFramePosition; }
            set { firstSoundFramePosition = value; }
        }
        public DateTime? FirstSoundFrameDateTime
        {
            get { return firstSoundFrameDateTime; }
            set
            {
                firstSoundFrameDateTime = value;
            }
        }
        public Int64? FirstSoundIndependentFramePosition
        {
            get { return firstSoundIndependentFramePosition; }
            set { firstSoundIndependentFramePosition = value; }
        }
        public DateTime? FirstSoundIndependentFrameDateTime
        {
            get { return firstSoundIndependentFrameDateTime; }
            set
            {
                firstSoundIndependentFrameDateTime = value;
            }
        }
        public Int64? LastSoundFramePosition
        {
            get { return lastSoundFramePosition; }
            set { lastSoundFramePosition = value; }
        }
        public DateTime? LastSoundFrameDateTime
        {
            get { return lastSoundFrameDateTime; }
            set
            {
                lastSoundFrameDateTime = value;
            }
        }
        public FrameId LastSoundFrameId
        {
            get { return lastSoundFrameId; }
            set { lastSoundFrameId = value; }
        }
        public DateTime? FirstFaceTime
        {
            get { return firstFaceTime; }
            set { firstFaceTime = value; }
        }
        public DateTime? LastFaceTime
        {
            get { return lastFaceTime; }
            set { lastFaceTime = value; }
        }
        public DateTime? FirstIndexTime
        {
            get { return firstIndexTime; }
            set { firstIndexTime = value; }
        }
        public DateTime? LastIndexTime
        {
            get { return lastIndexTime; }
            set { lastIndexTime = value; }
        }
        public DateTime? FirstMovingObjectTime
        {
            get { return firstMovingObjectTime; }
            set { firstMovingObjectTime = value; }
        }
        public DateTime? LastMovingObjectTime
        {
            get { return lastMovingObjectTime; }
            set { lastMovingObjectTime = value; }
        }
        public DateTime? FirstEventDateTime
        {
            get { return firstEventDateTime; }
            set { firstEventDateTime = value; }
        }
        public DateTime? LastEventDateTime
        {
            get { return lastEventDateTime; }
            set { lastEventDateTime = value; }
        }
        /// <summary>
        /// Конструктор
        /// </summary>
        public ArchiveFileHeaderItem(Guid srcId)
        {
            // Goes through the SrcId setter; every other member starts at its default, which is
            // null for the nullable members and the string.
            this.SrcId = srcId;
        }
    }
}
