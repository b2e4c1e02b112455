/*
 * Keeps the running summary of one archive file: overall time ranges and first/last byte positions
 * for picture and sound frames, event time bounds, and a map of per-channel items keyed by source
 * id. Writers pass each stored frame through UpdateHeaderInfo and each event through
 * UpdateEventInfo. These widen the stored ranges, refresh per-channel metadata and raise the
 * changed flag when a tracked value moves. Readers query a channel's first and last positions,
 * times and frame ids, or build FrameLink values that point at a channel's first frame. Every
 * property accessor and every method except the constructor locks on the header instance, so reads
 * and updates of the shared fields and the channel map are serialized against each other.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Archive.RealTimeFrameProviding;

using LongTermArchiveService.Archive;

namespace LongTermArchiveService.Archive.Archiving
{
    /// <summary>
    /// Marked Serializable, so the fields below, including the channel map, form the persisted
    /// state. The changed flag is excluded from that state; within this class it is only ever
    /// raised, and only its public setter can lower it.
    /// </summary>
    [Serializable]
    [KostilBigFileTestIgnore]
    public class ArchiveFileHeader
    {
        /// <summary>
        /// Identity fields. The constructor fixes fileId and logicDriveId, which are then exposed
        /// read-only, while dbId can be replaced through DbId without raising the changed flag.
        /// </summary>
        private Guid fileId;
        private Guid logicDriveId;
        private Guid dbId;
        /// <summary>
        /// Setting a different value raises the changed flag. Assigning the current value leaves
        /// the flag as it was, so repeated writes of the same version do not mark the header
        /// changed.
        /// </summary>
        public double Version
        {
            get
            {
                // Locking on this means any outside code that locks the same header instance also
                // blocks these accessors, and the reverse.
                lock (this)
                {
                    return version;
                }
            }
            set
            {
                lock (this)
                {
                    if (version != value)
                    {
                        changed = true;
                        version = value;
                    }
                }
            }
        }
        /// <summary>
        /// This is the initial value of version for each newly constructed header; afterwards only
        /// the Version setter changes it.
        /// </summary>
        public const double FileVersion = 1.24;
        private double version = FileVersion;
        public Guid FileId
        {
            get
            {
                lock (this)
                {
                    return fileId;
                }
            }
        }
        public Guid LogicDriveId
        {
            get
            {
                lock (this)
                {
                    return logicDriveId;
                }
            }
        }
        public Guid DbId
        {
            get
            {
                lock (this)
                {
                    return dbId;
                }
            }
            set
            {
                lock (this)
                {
                    dbId = value;
                }
            }
        }
        /// <summary>
        /// Tri-state: it stays null until a caller sets it, then holds true or false. As with
        /// Version, only an actual change of value raises the changed flag.
        /// </summary>
        private bool? isStub = null;
        public bool? IsStub
        {
            get
            {
                lock (this)
                {
                    return isStub;
                }
            }
            set
            {
                lock (this)
                {
                    if (isStub != value)
                    {
                        changed = true;
                        isStub = value;
                    }
                }
            }
        }
        /// <summary>
        /// These are the file-wide picture time bounds; UpdateHeaderInfo keeps them at the earliest
        /// and latest picture timestamps it has seen. Assigning through this setter or the other
        /// plain setters below does not raise the changed flag, unlike Version and IsStub.
        /// </summary>
        private DateTime? minDateTime = null;
        public DateTime? MinDateTime
        {
            get
            {
                lock (this)
                {
                    return minDateTime;
                }
            }
            set
            {
                lock (this)
                {
                    minDateTime = value;
                }
            }
        }
        private DateTime? maxDateTime = null;
        public DateTime? MaxDateTime
        {
            get
            {
                lock (this)
                {
                    return maxDateTime;
                }
            }
            set
            {
                lock (this)
                {
                    maxDateTime = value;
                }
            }
        }
        /// <summary>
        /// This is the lowest picture position seen in the file, paired with the timestamp of the
        /// frame stored there. The paired time belongs to that particular frame rather than being
        /// the minimum time, so it can differ from MinDateTime when frames arrive out of time
        /// order.
        /// </summary>
        private long? firstFramePosition = null;
        public long? FirstFramePosition
        {
            get
            {
                lock (this)
                {
                    return firstFramePosition;
                }
            }
            set
            {
                lock (this)
                {
                    firstFramePosition = value;
                }
            }
        }
        private DateTime? firstFrameDateTime = null;
        public DateTime? FirstFrameDateTime
        {
            get
            {
                lock (this)
                {
                    return firstFrameDateTime;
                }
            }
            set
            {
                lock (this)
                {
                    firstFrameDateTime = value;
                }
            }
        }
        /// <summary>
        /// This is the highest picture position seen, paired with that frame's own time, which need
        /// not equal MaxDateTime.
        /// </summary>
        private long? lastFramePosition = null;
        public long? LastFramePosition
        {
            get
            {
                lock (this)
                {
                    return lastFramePosition;
                }
            }
            set
            {
                lock (this)
                {
                    lastFramePosition = value;
                }
            }
        }
        private DateTime? lastFrameDateTime = null;
        public DateTime? LastFrameDateTime
        {
            get
            {
                lock (this)
                {
                    return lastFrameDateTime;
                }
            }
            set
            {
                lock (this)
                {
                    lastFrameDateTime = value;
                }
            }
        }
        /// <summary>
        /// It starts at 1048576 rather than zero, and nothing in this class advances it; only its
        /// setter changes it.
        /// </summary>
        private long filePosition = 1048576L;
        public long FilePosition
        {
            get
            {
                lock (this)
                {
                    return filePosition;
                }
            }
            set
            {
                lock (this)
                {
                    filePosition = value;
                }
            }
        }

        /// <summary>
        /// These are the sound counterparts of the picture bounds above. UpdateHeaderInfo updates
        /// them only for FrameTypes.Sound frames, choosing first and last by position as the
        /// picture branch does.
        /// </summary>
        private DateTime? minSoundDateTime = null;
        public DateTime? MinSoundDateTime
        {
            get
            {
                lock (this)
                {
                    return minSoundDateTime;
                }
            }
            set
            {
                lock (this)
                {
                    minSoundDateTime = value;
                }
            }
        }
        private DateTime? maxSoundDateTime = null;
        public DateTime? MaxSoundDateTime
        {
            get
            {
                lock (this)
                {
                    return maxSoundDateTime;
                }
            }
            set
            {
                lock (this)
                {
                    maxSoundDateTime = value;
                }
            }
        }
        private long? firstSoundFramePosition = null;
        public long? FirstSoundFramePosition
        {
            get
            {
                lock (this)
                {
                    return firstSoundFramePosition;
                }
            }
            set
            {
                lock (this)
                {
                    firstSoundFramePosition = value;
                }
            }
        }
        private DateTime? firstSoundFrameDateTime = null;
        public DateTime? FirstSoundFrameDateTime
        {
            get
            {
                lock (this)
                {
                    return firstSoundFrameDateTime;
                }
            }
            set
            {
                lock (this)
                {
                    firstSoundFrameDateTime = value;
                }
            }
        }
        private long? lastSoundFramePosition = null;
        public long? LastSoundFramePosition
        {
            get
            {
                lock (this)
                {
                    return lastSoundFramePosition;
                }
            }
            set
            {
                lock (this)
                {
                    lastSoundFramePosition = value;
                }
            }
        }
        private DateTime? lastSoundFrameDateTime = null;
        public DateTime? LastSoundFrameDateTime
        {
            get
            {
                lock (this)
                {
                    return lastSoundFrameDateTime;
                }
            }
            set
            {
                lock (this)
                {
                    lastSoundFrameDateTime = value;
                }
            }
        }
        /// <summary>
        /// Like FilePosition, it starts at 1048576 and changes only through its setter.
        /// </summary>
        private long fileSoundPosition = 1048576L;
        public long FileSoundPosition
        {
            get
            {
                lock (this)
                {
                    return fileSoundPosition;
                }
            }
            set
            {
                lock (this)
                {
                    fileSoundPosition = value;
                }
            }
        }
        /// <summary>
        /// These event time bounds are maintained only by UpdateEventInfo and are independent of
        /// the picture and sound ranges.
        /// </summary>
        private DateTime? minEventDateTime = null;
        public DateTime? MinEventDateTime
        {
            get
            {
                lock (this)
                {
                    return minEventDateTime;
                }
            }
            set
            {
                lock (this)
                {
                    minEventDateTime = value;
                }
            }
        }
        private DateTime? maxEventDateTime = null;
        public DateTime? MaxEventDateTime
        {
            get
            {
                lock (this)
                {
                    return maxEventDateTime;
                }
            }
            set
            {
                lock (this)
                {
                    maxEventDateTime = value;
                }
            }
        }

        /// <summary>
        /// Holds per-source detail keyed by source id. UpdateHeaderInfo adds entries for picture
        /// and sound frames, and UpdateEventInfo adds them for events. Nothing here removes an
        /// entry, so a channel that only ever had events still appears here, with no frame
        /// positions.
        /// </summary>
        private Dictionary<Guid, ArchiveFileHeaderItem> channelsMap = new Dictionary<Guid, ArchiveFileHeaderItem>();
        /// <summary>
        /// Returns a fresh list copied under the lock, so callers can enumerate it while other
        /// threads add channels. Its order follows the dictionary's enumeration and is not sorted.
        /// </summary>
        public List<Guid> ChannelsGuids
        {
            get
            {
                lock (this)
                {
                    return channelsMap.Keys.ToList();
                }
            }
        }

        /// <summary>
        /// A run-time flag kept out of serialization. A freshly constructed header starts out as
        /// changed.
        /// </summary>
        [NonSerialized]
        private bool changed = true;
        /// <summary>
        /// Setting it to false is the only way the flag goes down, because every internal update
        /// assigns only true.
        /// </summary>
        public bool Changed
        {
            get
            {
                lock (this)
                {
                    return changed;
                }
            }
            set
            {
                lock (this)
                {
                    changed = value;
                }
            }
        }
        /// <summary>
        /// All range fields start null and both file positions start at their initializers. dbId
        /// stays Guid.Empty until DbId is set, and the channel map starts empty.
        /// </summary>
        public ArchiveFileHeader(Guid fileId, Guid logicDriveId)
        {
            this.fileId = fileId;
            this.logicDriveId = logicDriveId;
        }
        /// <summary>
        /// Returns the item held in the map itself, not a copy, so changes a caller makes to it
        /// after this returns happen outside this header's lock and do not raise the changed flag.
        /// An unknown channel yields null.
        /// </summary>
        public ArchiveFileHeaderItem GetHeaderItem_THREAD_UNSAFE(Guid channelId)
        {
            lock (this)
            {
                if (channelsMap.ContainsKey(channelId))
                    return channelsMap[channelId];
                return null;
            }
        }

        /// <summary>
        /// Selects the per-channel field that matches the frame type. An unknown channel, or a
        /// frame type other than Picture or Sound, yields null, which looks the same as a known
        /// channel that has no frame of that type yet.
        /// </summary>
        public long? GetLastFramePosition(Guid srcId, FrameTypes frameType)
        {
            lock (this)
            {
                if (channelsMap.ContainsKey(srcId))
                {
                    switch (frameType)
                    {
                        case FrameTypes.Picture:
                            return channelsMap[srcId].LastFramePosition;
                        case FrameTypes.Sound:
                            return channelsMap[srcId].LastSoundFramePosition;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns whatever id the most recent UpdateHeaderInfo call stored for that type. That is
        /// the last frame processed, not necessarily the one at LastFramePosition. FrameId.Empty is
        /// returned for an unknown channel or an unsupported frame type.
        /// </summary>
        public FrameId GetLastFrameId(Guid srcId, FrameTypes frameType)
        {
            lock (this)
            {
                if (channelsMap.ContainsKey(srcId))
                {
                    switch (frameType)
                    {
                        case FrameTypes.Picture:
                            return channelsMap[srcId].LastFrameId;
                        case FrameTypes.Sound:
                            return channelsMap[srcId].LastSoundFrameId;
                    }
                }
                return FrameId.Empty;
            }
        }

        /// <summary>
        /// The time returned is the one stored alongside the highest position, not the latest
        /// timestamp seen for the channel.
        /// </summary>
        public DateTime? GetLastFrameDateTime(Guid srcId, FrameTypes frameType)
        {
            lock (this)
            {
                if (channelsMap.ContainsKey(srcId))
                {
                    switch (frameType)
                    {
                        case FrameTypes.Picture:
                            return channelsMap[srcId].LastFrameDateTime;
                        case FrameTypes.Sound:
                            return channelsMap[srcId].LastSoundFrameDateTime;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// The lowest position recorded for the channel and type, or null when there is none.
        /// </summary>
        public long? GetFirstFramePosition(Guid srcId, FrameTypes frameType)
        {
            lock (this)
            {
                if (channelsMap.ContainsKey(srcId))
                {
                    switch (frameType)
                    {
                        case FrameTypes.Picture:
                            return channelsMap[srcId].FirstFramePosition;
                        case FrameTypes.Sound:
                            return channelsMap[srcId].FirstSoundFramePosition;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// The time returned is the one paired with the lowest position, which may not be the
        /// channel's earliest timestamp.
        /// </summary>
        public DateTime? GetFirstFrameDateTime(Guid srcId, FrameTypes frameType)
        {
            lock (this)
            {
                if (channelsMap.ContainsKey(srcId))
                {
                    switch (frameType)
                    {
                        case FrameTypes.Picture:
                            return channelsMap[srcId].FirstFrameDateTime;
                        case FrameTypes.Sound:
                            return channelsMap[srcId].FirstSoundFrameDateTime;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Only frames passed with isIndependent set contribute, so this can be null while
        /// FirstFramePosition is known. When both values come from UpdateHeaderInfo, this one is at
        /// or after FirstFramePosition.
        /// </summary>
        public long? GetFirstIndependentFramePosition(Guid srcId, FrameTypes frameType)
        {
            lock (this)
            {
                if (channelsMap.ContainsKey(srcId))
                {
                    switch (frameType)
                    {
                        case FrameTypes.Picture:
                            return channelsMap[srcId].FirstIndependentFramePosition;
                        case FrameTypes.Sound:
                            return channelsMap[srcId].FirstSoundIndependentFramePosition;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// The time returned is the one paired with the first independent position, following the
        /// same rules.
        /// </summary>
        public DateTime? GetFirstIndependentFrameDateTime(Guid srcId, FrameTypes frameType)
        {
            lock (this)
            {
                if (channelsMap.ContainsKey(srcId))
                {
                    switch (frameType)
                    {
                        case FrameTypes.Picture:
                            return channelsMap[srcId].FirstIndependentFrameDateTime;
                        case FrameTypes.Sound:
                            return channelsMap[srcId].FirstSoundIndependentFrameDateTime;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Folds one stored frame into both the file-wide fields and the channel's item, all under
        /// a single lock so readers never see a half-applied frame. Times and positions are tracked
        /// separately: min and max times compare timestamps, while first and last compare byte
        /// positions and carry along the time of the winning frame. Each comparison treats null as
        /// "nothing yet", so the first frame for a type sets every bound. Only the branch that
        /// matches frameType runs, which keeps the picture and sound ranges apart.
        /// </summary>
        public void UpdateHeaderInfo(Guid srcId, FrameId frameId, long position, DateTime time, bool isIndependent, string chName, FrameTypes frameType, ArchiveChannelType archiveChannelType)
        {
            lock (this)
            {
                switch (frameType)
                {
                    case FrameTypes.Picture:
                        if (minDateTime == null || (minDateTime > time))
                        {
                            minDateTime = time;
                            changed = true;
                        }
                        if (maxDateTime == null || (maxDateTime < time))
                        {
                            maxDateTime = time;
                            changed = true;
                        }

                        // First and last are chosen by position, not by time. With first at 8000
                        // and last at 12000, a frame at 10000 changes neither. A frame at 4000
                        // stamped later than every other frame becomes the first position,
                        // carrying its own late time, and also raises maxDateTime.
                        if (firstFramePosition == null || (firstFramePosition > position))
                        {
                            firstFramePosition = position;
                            firstFrameDateTime = time;
                            changed = true;
                        }

                        if (lastFramePosition == null || (lastFramePosition < position))
                        {
                            lastFramePosition = position;
                            lastFrameDateTime = time;
                            changed = true;
                        }

                        // The entry is created after the file-wide fields and before any
                        // per-channel access, because the indexer below would throw
                        // KeyNotFoundException for a missing key.
                        if (!channelsMap.ContainsKey(srcId))
                        {
                            channelsMap.Add(srcId, new ArchiveFileHeaderItem(srcId));
                            changed = true;
                        }

                        // Overwritten on every call regardless of position and without raising the
                        // changed flag, so it follows call order, and a change of frame id alone
                        // does not mark the header changed.
                        channelsMap[srcId].LastFrameId = frameId;
                        if (channelsMap[srcId].FirstFramePosition == null || (channelsMap[srcId].FirstFramePosition > position))
                        {
                            channelsMap[srcId].FirstFramePosition = position;
                            channelsMap[srcId].FirstFrameDateTime = time;
                            changed = true;
                        }
                        // Frames without isIndependent are skipped entirely here, so a channel fed
                        // only non-independent frames keeps a null independent position.
                        if (isIndependent && (channelsMap[srcId].FirstIndependentFramePosition == null || (channelsMap[srcId].FirstIndependentFramePosition > position)))
                        {
                            channelsMap[srcId].FirstIndependentFramePosition = position;
                            channelsMap[srcId].FirstIndependentFrameDateTime = time;
                            changed = true;
                        }

                        if (channelsMap[srcId].LastFramePosition == null || (channelsMap[srcId].LastFramePosition < position))
                        {
                            channelsMap[srcId].LastFramePosition = position;
                            channelsMap[srcId].LastFrameDateTime = time;
                            changed = true;
                        }

                        // The name follows the latest call. Any different string counts as a
                        // change, including null against an empty string.
                        if (channelsMap[srcId].ChName != chName)
                        {
                            channelsMap[srcId].ChName = chName;
                            changed = true;
                        }
                        break;
                    // Mirrors the picture branch field for field, using the sound bounds and the
                    // item's sound fields.
                    case FrameTypes.Sound:
                        if (minSoundDateTime == null || (minSoundDateTime > time))
                        {
                            minSoundDateTime = time;
                            changed = true;
                        }
                        if (maxSoundDateTime == null || (maxSoundDateTime < time))
                        {
                            maxSoundDateTime = time;
                            changed = true;
                        }

                        if (firstSoundFramePosition == null || (firstSoundFramePosition > position))
                        {
                            firstSoundFramePosition = position;
                            firstSoundFrameDateTime = time;
                            changed = true;
                        }

                        if (lastSoundFramePosition == null || (lastSoundFramePosition < position))
                        {
                            lastSoundFramePosition = position;
                            lastSoundFrameDateTime = time;
                            changed = true;
                        }

                        if (!channelsMap.ContainsKey(srcId))
                        {
                            channelsMap.Add(srcId, new ArchiveFileHeaderItem(srcId));
                            changed = true;
                        }

                        channelsMap[srcId].LastSoundFrameId = frameId;
                        if (channelsMap[srcId].FirstSoundFramePosition == null || (channelsMap[srcId].FirstSoundFramePosition > position))
                        {
                            channelsMap[srcId].FirstSoundFramePosition = position;
                            channelsMap[srcId].FirstSoundFrameDateTime = time;
                            changed = true;
                        }
                        if (isIndependent && (channelsMap[srcId].FirstSoundIndependentFramePosition == null || (channelsMap[srcId].FirstSoundIndependentFramePosition > position)))
                        {
                            channelsMap[srcId].FirstSoundIndependentFramePosition = position;
                            channelsMap[srcId].FirstSoundIndependentFrameDateTime = time;
                            changed = true;
                        }

                        if (channelsMap[srcId].LastSoundFramePosition == null || (channelsMap[srcId].LastSoundFramePosition < position))
                        {
                            channelsMap[srcId].LastSoundFramePosition = position;
                            channelsMap[srcId].LastSoundFrameDateTime = time;
                            changed = true;
                        }

                        if (channelsMap[srcId].ChName != chName)
                        {
                            channelsMap[srcId].ChName = chName;
                            changed = true;
                        }
                        break;
                }
                // Runs after the switch for every frame type. For a type other than Picture or
                // Sound, the switch does nothing and creates no entry, yet an existing channel
                // still takes the new ArchiveChannelType.
                if(channelsMap.ContainsKey(srcId) && archiveChannelType != channelsMap[srcId].ArchiveChannelType)
                {
                    channelsMap[srcId].ArchiveChannelType = archiveChannelType;
                    changed = true;
                }
            }
        }

        /// <summary>
        /// Обновление времён событий, которые имеются в данном архиве
        /// </summary>
        public void UpdateEventInfo(Guid srcId, DateTime time)
        {
            // Event times only widen the file-wide event bounds and the channel's first and last
            // event times. No position, frame id or name is involved, so an entry created here
            // carries no frame data.
            lock (this)
            {
                // For example, events at 10:05, then 10:00, then 10:10 leave the minimum at 10:00
                // and the maximum at 10:10, raising the changed flag on each call.
                if (minEventDateTime == null || (minEventDateTime > time))
                {
                    minEventDateTime = time;
                    changed = true;
                }
                if (maxEventDateTime == null || (maxEventDateTime < time))
                {
                    maxEventDateTime = time;
                    changed = true;
                }
                if (!channelsMap.ContainsKey(srcId))
                {
                    channelsMap.Add(srcId, new ArchiveFileHeaderItem(srcId));
                    changed = true;
                }
                if (channelsMap[srcId].FirstEventDateTime == null || (channelsMap[srcId].FirstEventDateTime > time))
                {
                    channelsMap[srcId].FirstEventDateTime = time;
                    changed = true;
                }
                if (channelsMap[srcId].LastEventDateTime == null || (channelsMap[srcId].LastEventDateTime < time))
                {
                    channelsMap[srcId].LastEventDateTime = time;
                    changed = true;
                }
            }
        }

        /// <summary>
        /// Builds a link only when the channel exists, has both a first picture time and a first
        /// picture position, and the passed file id is not Guid.Empty; otherwise it returns null.
        /// The fileId parameter hides the field of the same name, so the link uses the caller's id
        /// rather than this header's FileId, combined with the position through
        /// ArchivePos.GetBytesFromPos.
        /// </summary>
        public FrameLink GetFirstFrameLink(Guid srcId, Guid fileId)
        {
            lock (this)
            {
                if (channelsMap.ContainsKey(srcId))
                {
                    if (channelsMap[srcId].FirstFrameDateTime != null)
                    {
                        if (channelsMap[srcId].FirstFramePosition != null && fileId != Guid.Empty)
                        {
                            return new FrameLink(srcId, channelsMap[srcId].FirstFrameDateTime.Value, ArchivePos.GetBytesFromPos(fileId, (long)channelsMap[srcId].FirstFramePosition));
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Same conditions and construction as GetFirstFrameLink, applied to the channel's first
        /// sound time and first sound position.
        /// </summary>
        public FrameLink GetFirstSoundFrameLink(Guid srcId, Guid fileId)
        {
            lock (this)
            {
                if (channelsMap.ContainsKey(srcId))
                {
                    if (channelsMap[srcId].FirstSoundFrameDateTime != null)
                    {
                        if (channelsMap[srcId].FirstSoundFramePosition != null && fileId != Guid.Empty)
                        {
                            return new FrameLink(srcId, channelsMap[srcId].FirstSoundFrameDateTime.Value, ArchivePos.GetBytesFromPos(fileId, (long)channelsMap[srcId].FirstSoundFramePosition));
                        }
                    }
                }
                return null;
            }
        }

    }
}
