/*
 * Holds the data types and helpers behind the archive's file storage. FilesKeeper keeps each
 * file's index (independent links plus recorded time fragments) in memory, keyed by file pointer.
 * MediaHeaderUtils builds one buffer for each media chunk: a fixed-size FileMediaChunkHeader
 * first, then the payload, with the header recording the chunk's own, previous and next file
 * positions. MediaDescriptionsInfo maps each media description and thinning layer to its info and
 * thinning rule, and can snapshot to or merge from a MediaDescriptionList. FolderCreateController
 * decides when writers move on to a new folder id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IntPtr = System.IntPtr;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// One file's index: its independent links and its record fragments, compared element by
    /// element through IsSame.
    /// </summary>
    internal class FileLinks
    {
        public readonly TimePositionPair[] IndependentLinks;
        public readonly RecordFragmentInternal[] Fragments;

        public FileLinks(TimePositionPair[] independentLinks, RecordFragmentInternal[] fragments)
        {
            IndependentLinks = independentLinks;
            Fragments = fragments;
        }

        /// <summary>
        /// Byte count is the version info, an int count, the links, another int count, then the
        /// fragments. Each array's size is its element count times the first element's size, so
        /// every element must serialize to the same length. Example: 3 fragments at 16 bytes each
        /// add 48; an empty array adds only its count.
        /// </summary>
        public int ToBytesLength
        {
            get
            {
                var length = 0;
                length += VersionUtils.VersionInfoLength;
                length += sizeof(int);
                if (IndependentLinks.Length > 0) length += IndependentLinks.Length * IndependentLinks[0].ToBytesLength;
                length += sizeof(int);
                if (Fragments.Length > 0) length += Fragments.Length * Fragments[0].ToBytesLength;

                return length;
            }
        }

        /// <summary>
        /// Equal only when both arrays match in length and each pair at the same index is IsSame,
        /// so a different order gives false.
        /// </summary>
        public bool IsSame(object other)
        {
            if (!(other is FileLinks)) return false;

            var result = (FileLinks)other;

            if (result.IndependentLinks.Length != IndependentLinks.Length || result.Fragments.Length != Fragments.Length)
                return false;

            for (int i = 0; i < result.IndependentLinks.Length; i++)
            {
                if (!result.IndependentLinks[i].IsSame(IndependentLinks[i])) return false;
            }

            for (int i = 0; i < result.Fragments.Length; i++)
            {
                if (!result.Fragments[i].IsSame(Fragments[i])) return false;
            }


            return true;
        }
    }

    /// <summary>
    /// Serialized header written in front of each payload. Fields are laid out in a fixed order
    /// after the version info, so ToBytes, FromBytes and ToBytesLength must change together.
    /// </summary>
    internal class FileMediaChunkHeader : MediaChunkHeader
    {
        public const long EndFilePosition = -1;
        int _headerTotalLength;
        int _payloadLength;
        long _nextFilePosition;
        long _prevFilePosition;
        DateTime _payloadTimeUtc;
        int _payloadDependenciesCount;
        int _sequenceNumber;

        public int HeaderTotalLength => _headerTotalLength;
        public int PayloadLength => _payloadLength;
        public long NextFilePosition => _nextFilePosition;
        public long PrevFilePosition => _prevFilePosition;
        public DateTime PayloadTimeUtc => _payloadTimeUtc;
        public int PayloadDependenciesCount => _payloadDependenciesCount;
        public int SequenceNumber => _sequenceNumber;

        public void SetHeaderTotalLength(int headTotalLength)
        {
            _headerTotalLength = headTotalLength;
        }

        public void SetNextFilePosition(long nextFilePosition)
        {
            _nextFilePosition = nextFilePosition;
        }

        /// <summary>
        /// Leaves every field except the base position at its default, so the header is meant to be
        /// filled by FromBytes.
        /// </summary>
        public FileMediaChunkHeader(long curFilePosition)
            : base(curFilePosition)
        {

        }

        /// <summary>
        /// Next position and total header length stay 0 here. MediaHeaderUtils sets both before
        /// calling ToBytes, because ToBytes writes them as they stand.
        /// </summary>
        public FileMediaChunkHeader(long curFilePosition, int payloadLength, long prevFilePosition, DateTime payloadTimeUtc, int payloadDependenciesCount, int sequenceNumber)
            : base(curFilePosition)
        {
            _payloadLength = payloadLength;
            _prevFilePosition = prevFilePosition;
            _payloadTimeUtc = payloadTimeUtc;
            _payloadDependenciesCount = payloadDependenciesCount;
            _sequenceNumber = sequenceNumber;
        }

        public FileMediaChunkHeader(long curFilePosition, int payloadLength, long nextFilePosition, long prevFilePosition, DateTime payloadTimeUtc, int payloadDependenciesCount, int sequenceNumber)
            : base(curFilePosition)
        {
            _payloadLength = payloadLength;
            _nextFilePosition = nextFilePosition;
            _prevFilePosition = prevFilePosition;
            _payloadTimeUtc = payloadTimeUtc;
            _payloadDependenciesCount = payloadDependenciesCount;
            _sequenceNumber = sequenceNumber;
        }

        /// <summary>
        /// The write order is header length, payload length, current, next and previous positions,
        /// payload time, dependency count, then sequence number. The caller's buffer must hold
        /// ToBytesLength bytes from toBytesOffset onward.
        /// </summary>
        public void ToBytes(byte[] toBytes, int toBytesOffset)
        {
            var offset = toBytesOffset;
            VersionUtils.WriteVersion(toBytes, ref offset, ToBytesLength);
            Buffer.BlockCopy(BitConverter.GetBytes(_headerTotalLength), 0, toBytes, offset, sizeof(int));
            offset += sizeof(int);
            Buffer.BlockCopy(BitConverter.GetBytes(_payloadLength), 0, toBytes, offset, sizeof(int));
            offset += sizeof(int);
            Buffer.BlockCopy(BitConverter.GetBytes(CurFilePosition), 0, toBytes, offset, sizeof(long));
            offset += sizeof(long);
            Buffer.BlockCopy(BitConverter.GetBytes(_nextFilePosition), 0, toBytes, offset, sizeof(long));
            offset += sizeof(long);
            Buffer.BlockCopy(BitConverter.GetBytes(_prevFilePosition), 0, toBytes, offset, sizeof(long));
            offset += sizeof(long);
            // ToBinary keeps the DateTime Kind, and FromBytes restores it through FromBinary.
            Buffer.BlockCopy(BitConverter.GetBytes(_payloadTimeUtc.ToBinary()), 0, toBytes, offset, sizeof(long));
            offset += sizeof(long);
            Buffer.BlockCopy(BitConverter.GetBytes(_payloadDependenciesCount), 0, toBytes, offset, sizeof(int));
            offset += sizeof(int);
            Buffer.BlockCopy(BitConverter.GetBytes(_sequenceNumber), 0, toBytes, offset, sizeof(int));
        }

        /// <summary>
        /// Reads the fields in the same order ToBytes writes them, overwriting every field,
        /// including the base CurFilePosition.
        /// </summary>
        public void FromBytes(byte[] fromBytes, int fromBytesOffset)
        {
            var offset = fromBytesOffset;
            int version;
            VersionUtils.ReadVersion(fromBytes, ref offset, out version);
            _headerTotalLength = BitConverter.ToInt32(fromBytes, offset);
            offset += sizeof(int);
            _payloadLength = BitConverter.ToInt32(fromBytes, offset);
            offset += sizeof(int);
            CurFilePosition = BitConverter.ToInt64(fromBytes, offset);
            offset += sizeof(long);
            _nextFilePosition = BitConverter.ToInt64(fromBytes, offset);
            offset += sizeof(long);
            _prevFilePosition = BitConverter.ToInt64(fromBytes, offset);
            offset += sizeof(long);
            _payloadTimeUtc = DateTime.FromBinary(BitConverter.ToInt64(fromBytes, offset));
            offset += sizeof(long);
            _payloadDependenciesCount = BitConverter.ToInt32(fromBytes, offset);
            offset += sizeof(int);
            _sequenceNumber = BitConverter.ToInt32(fromBytes, offset);
        }


        /// <summary>
        /// Fixed size: version info plus 2 ints, 4 longs and 2 ints, which is 48 bytes after the
        /// version. It is the same for every header, whatever the field values.
        /// </summary>
        public static int ToBytesLength
        {
            get
            {
                return VersionUtils.VersionInfoLength + 2 * sizeof(int) + 4 * sizeof(long) + 2 * sizeof(int);
            }
        }

        /// <summary>
        /// Requires the base Equals check on the other object as well as matching values for each
        /// field this class adds.
        /// </summary>
        public bool IsSame(object other)
        {
            if (!(other is FileMediaChunkHeader)) return false;

            var result = (FileMediaChunkHeader)other;

            return
                Equals(other) &&
                _headerTotalLength == result._headerTotalLength &&
                _payloadLength == result._payloadLength &&
                _nextFilePosition == result._nextFilePosition &&
                _prevFilePosition == result._prevFilePosition &&
                _payloadTimeUtc.Equals(result._payloadTimeUtc) &&
                _payloadDependenciesCount == result._payloadDependenciesCount &&
                _sequenceNumber == result._sequenceNumber;
        }
    }

    internal class FileMediaReadChunk
    {
        public MediaChunkInternal MediaChunk;
        public FileMediaChunkHeader ChunkHeader;

        /// <summary>
        /// Returns null for null input. The header is cut down to a plain MediaChunkHeader that
        /// keeps only CurFilePosition, and the sequence number inside MediaChunkInternal is not
        /// carried over.
        /// </summary>
        public static MediaReadChunk ConvertToMediaReadChunk(FileMediaReadChunk fileMediaReadChunk)
        {
            if (fileMediaReadChunk == null)
                return null;
            return new MediaReadChunk
            {
                MediaChunk = fileMediaReadChunk.MediaChunk.Chunk,
                ChunkHeader = new MediaChunkHeader(fileMediaReadChunk.ChunkHeader.CurFilePosition)
            };
        }

        /// <summary>
        /// Output keeps the input's length and order, and a null element stays null.
        /// </summary>
        public static MediaReadChunk[] ConvertToMediaReadChunks(FileMediaReadChunk[] fileMediaReadChunks)
        {
            var mediaReadChunk = new MediaReadChunk[fileMediaReadChunks.Length];

            for (int i = 0; i < mediaReadChunk.Length; i++)
            {
                mediaReadChunk[i] = FileMediaReadChunk.ConvertToMediaReadChunk(fileMediaReadChunks[i]);
            }
            return mediaReadChunk;
        }
    }

    internal class FileShrinkUtils
    {
        /// <summary>
        /// Rounds length up to the next multiple of scale, which must be positive. Example: length
        /// 10, scale 4 gives (13 / 4) * 4 = 12; length 8 gives 8; length 0 gives 0.
        /// </summary>
        public static long Scale(long length, long scale)
        {
            return ((length + scale - 1) / scale) * scale;
        }
    }

    /// <summary>
    /// Stores links and fragments in two separate dictionaries keyed by file pointer. One lock
    /// covers both, so a reader never sees one updated without the other.
    /// </summary>
    internal class FilesKeeper : IFilesKeeper
    {
        private readonly Util.UnmanagedArrayDictionary<IntPtr, TimePositionPairUnmanaged> _fileToFileLinks = new Util.UnmanagedArrayDictionary<IntPtr, TimePositionPairUnmanaged>();
        private readonly Util.UnmanagedArrayDictionary<IntPtr, RecordFragmentInternalUnmanaged> _fileToFragments = new Util.UnmanagedArrayDictionary<IntPtr, RecordFragmentInternalUnmanaged>();
        private readonly object _objLocker = new object();

        /// <summary>
        /// Converts to unmanaged structs and replaces any entries already stored for the same
        /// pointer.
        /// </summary>
        public void SetFileLinks(IntPtr filePtr, FileLinks fileLinks)
        {
            lock (_objLocker)
            {
                _fileToFileLinks[filePtr] = TimePositionPairUnmanaged.ConvertFrom(fileLinks.IndependentLinks);
                _fileToFragments[filePtr] = RecordFragmentInternalUnmanaged.ConvertFrom(fileLinks.Fragments);
            }
        }
        /// <summary>
        /// Returns null unless both dictionaries hold the pointer. Otherwise it builds a new
        /// FileLinks from freshly converted arrays.
        /// </summary>
        public FileLinks TryGetFileLinks(IntPtr filePtr)
        {
            lock (_objLocker)
            {
                TimePositionPairUnmanaged[] timePositionPairsUnmanaged;

                if (!_fileToFileLinks.TryGetValue(filePtr, out timePositionPairsUnmanaged))
                    return null;

                if (!_fileToFragments.TryGetValue(filePtr, out var recordFragmentInternalUnmanaged))
                    return null;

                return new FileLinks(
                    TimePositionPairUnmanaged.ConvertFrom(timePositionPairsUnmanaged),
                    RecordFragmentInternalUnmanaged.ConvertFrom(recordFragmentInternalUnmanaged));
            }
        }
        public void RemoveFileLinks(IntPtr filePtr)
        {
            lock (_objLocker)
            {
                _fileToFileLinks.Remove(filePtr);
                _fileToFragments.Remove(filePtr);
            }
        }
    }

    internal class FileWithPtr
    {
        public readonly IFile File;
        public readonly IntPtr IntPtr;

        public FileWithPtr(IFile file, IntPtr intPtr)
        {
            File = file;
            IntPtr = intPtr;
        }
    }

    /// <summary>
    /// Tracks the current folder id and rotates it by age or by file count. Callers must call
    /// IncreaseFilesCountInLastFolder for each file placed, or the count limit never triggers.
    /// </summary>
    internal class FolderCreateController
    {
        private readonly long _frequencyCreateFolderMs;
        private readonly int _maximumFilesInFolder;
        private int _filesInLastFolder;
        private Guid _lastFolderId;
        /// <summary>
        /// -1 means the age timer has not started. The first GetLastOrGenerateNewFolderId call
        /// starts it.
        /// </summary>
        private int _lastFolderGeneratedTicks = -1;

        public FolderCreateController(int frequencyCreateFolderHrs, int maximumFilesInFolder)
        {
            // Hours become milliseconds, so 24 hours gives 86,400,000 ms. The multiplication runs
            // in long arithmetic.
            _frequencyCreateFolderMs = frequencyCreateFolderHrs * 1000L * 60L * 60L;
            _maximumFilesInFolder = maximumFilesInFolder;
            _lastFolderId = Guid.NewGuid();
        }

        public void IncreaseFilesCountInLastFolder()
        {
            _filesInLastFolder++;
        }

        /// <summary>
        /// A new id is made when forced, when DateTimeUtils.IsTimeOver reports the interval passed
        /// since the last id, or when the file count reached the maximum. Each new id restarts the
        /// timer and resets the count to 0.
        /// </summary>
        public Guid GetLastOrGenerateNewFolderId(bool forceGenerateNewFolderId)
        {
            if (_lastFolderGeneratedTicks == -1)
            {
                _lastFolderGeneratedTicks = Environment.TickCount;
            }
            var createNewFolder = forceGenerateNewFolderId || DateTimeUtils.IsTimeOver(_lastFolderGeneratedTicks, _frequencyCreateFolderMs) || _filesInLastFolder >= _maximumFilesInFolder;
            if (createNewFolder)
            {
                _lastFolderId = Guid.NewGuid();
                _lastFolderGeneratedTicks = Environment.TickCount;
                _filesInLastFolder = 0;
            }
            return _lastFolderId;
        }
        /// <summary>
        /// Never rotates. Before any rotation it returns the id made in the constructor.
        /// </summary>
        public Guid GetCurrentFolderId()
        {
            return _lastFolderId;
        }
    }

    internal class MediaChunkInternal
    {
        public MediaChunk Chunk;
        public int SequenceNumber;

        public MediaChunkInternal() { }
        public MediaChunkInternal(MediaChunk chunk)
        {
            Chunk = chunk;
        }
    }

    /// <summary>
    /// Per-description info: deepness, container id, channel name and thinning rule.
    /// </summary>
    internal class MediaDescriptionInfo
    {
        /// <summary>
        /// Used as the fallback when no info is stored.
        /// </summary>
        public static MediaDescriptionInfo DefaulMediaDescriptionInfo = new MediaDescriptionInfo(DeepnessInfo.MinDeepness, Guid.Empty, string.Empty);


        public readonly DeepnessInfo DeepnessInfo;
        public readonly Guid MediaContainerId;
        public readonly string ChannelName;
        public readonly ThinningRule ThinningRule;

        public MediaDescriptionInfo(DeepnessInfo deepnessInfo, Guid mediaContainerId, string channelName, ThinningRule thinningRule = null)
        {
            DeepnessInfo = deepnessInfo;
            MediaContainerId = mediaContainerId;
            ChannelName = channelName;
            // A null rule becomes ThinningRule.Default, so ThinningRule is never null here.
            ThinningRule = thinningRule ?? NewArchive.ThinningRule.Default;
        }

        public int ToBytesLength
        {
            get
            {
                var encoding = System.Text.Encoding.Unicode;
                // Counts the version info, the deepness bytes, a 16-byte Guid, an int and the
                // channel name as UTF-16 bytes. "ABC" adds 6. ThinningRule adds nothing.
                return VersionUtils.VersionInfoLength + DeepnessInfo.ToBytesLength + 16 + sizeof(int) + encoding.GetByteCount(ChannelName);
            }
        }
    }

    /// <summary>
    /// A media description paired with a thinning layer, used as the info map key.
    /// </summary>
    internal struct MediaDescriptionInternal : IEquatable<MediaDescriptionInternal>
    {
        public readonly int ThinningLayer;
        public readonly MediaDescription MediaDescription;

        public MediaDescriptionInternal(MediaDescription mediaDescription, int thinningLayer = 0) :
            this(mediaDescription.ArchiveType, mediaDescription.MediaType, mediaDescription.SrcId, thinningLayer)
        {

        }

        public MediaDescriptionInternal(ArchiveTypes archiveType, MediaTypes mediaType, Guid srcId, int thinningLayer = 0)
        {
            MediaDescription = new MediaDescription(archiveType, mediaType, srcId);
            ThinningLayer = thinningLayer;
        }


        /// <summary>
        /// Fixed size: version info plus three ints and one 16-byte Guid.
        /// </summary>
        public static int ToBytesLength
        {
            get
            {
                return VersionUtils.VersionInfoLength + sizeof(int) + sizeof(int) + 16 + sizeof(int);
            }
        }

        public bool IsSame(object other)
        {
            if (!(other is MediaDescriptionInternal)) return false;

            var result = (MediaDescriptionInternal)other;

            return MediaDescription.Equals(result.MediaDescription) && ThinningLayer.Equals(result.ThinningLayer);
        }

        public bool Equals(MediaDescriptionInternal other)
        {
            return MediaDescription.Equals(other.MediaDescription) && ThinningLayer.Equals(other.ThinningLayer);
        }
        public override bool Equals(object obj)
        {
            if (!(obj is MediaDescriptionInternal)) return false;
            return Equals((MediaDescriptionInternal)obj);
        }

        /// <summary>
        /// Hashes only the description, so all layers of one description fall into the same bucket.
        /// This still agrees with Equals, because equal keys share the same description.
        /// </summary>
        public override int GetHashCode()
        {
            return MediaDescription.GetHashCode();
        }

        /// <summary>
        /// Returns one key for each layer from 0 to MaxThinningLayers - 1, so layers 0, 1 and 2 in
        /// that order.
        /// </summary>
        public static List<MediaDescriptionInternal> GetMediaDescriptionsInternal(MediaDescription mediaDescription)
        {
            var result = new List<MediaDescriptionInternal>();
            for (int i = 0; i < NewArchiveConstants.MaxThinningLayers; i++)
            {
                result.Add(new MediaDescriptionInternal(mediaDescription, i));
            }
            return result;
        }
    }

    internal class MediaDescriptionList
    {
        public MediaDescriptionList() : this(new KeyValuePair<MediaDescriptionInternal, MediaDescriptionInfo>[0])
        { }

        public MediaDescriptionList(KeyValuePair<MediaDescriptionInternal, MediaDescriptionInfo>[] pairs)
        {
            _pairs = pairs;
        }

        private readonly KeyValuePair<MediaDescriptionInternal, MediaDescriptionInfo>[] _pairs;
        public KeyValuePair<MediaDescriptionInternal, MediaDescriptionInfo>[] Pairs => _pairs;

        public int ToBytesLength
        {
            get
            {
                return VersionUtils.VersionInfoLength +
                    sizeof(int) +
                    _pairs.Sum(item => MediaDescriptionInternal.ToBytesLength + item.Value.ToBytesLength);
            }
        }
    }

    internal class MediaDescriptionsInfo : IMediaDescriptionsInfo
    {
        /// <summary>
        /// Adds or overwrites the entry for this key. A null info throws before the map is touched.
        /// </summary>
        public void SetInfoForMediaDescription(MediaDescriptionInternal mediaDescriptionInternal, MediaDescriptionInfo info)
        {
            if (info == null)
                throw new ArgumentNullException(nameof(info));
            _infoMap[mediaDescriptionInternal] = info;
        }
        /// <summary>
        /// Возвращает первый найденный MediaDescriptionInfo. Порядок: Full Thin Middle. Если не найдено то DefaulMediaDescriptionInfo и false 
        /// </summary>
        public bool TryGetMediaDescriptionInfo(MediaDescription mediaDescription, out MediaDescriptionInfo value)
        {
            // Layers are tried in increasing order, and the first stored one wins.
            var mdis = MediaDescriptionInternal.GetMediaDescriptionsInternal(mediaDescription);
            foreach (var item in mdis)
            {
                if (_infoMap.TryGetValue(item, out value))
                    return true;
            }
            value = MediaDescriptionInfo.DefaulMediaDescriptionInfo;
            return false;
        }
        /// <summary>
        /// Exact key lookup with no fallback to other layers. On a miss the out value is the
        /// default info, not null.
        /// </summary>
        public bool TryGetMediaDescriptionInfo(MediaDescriptionInternal mediaDescriptionInternal, out MediaDescriptionInfo mediaDescriptionInfo)
        {
            if (_infoMap.TryGetValue(mediaDescriptionInternal, out mediaDescriptionInfo))
                return true;
            mediaDescriptionInfo = MediaDescriptionInfo.DefaulMediaDescriptionInfo;
            return false;
        }

        public List<ThinningRule> GetThinningRules(MediaDescription mediaDescription)
        {
            var result = new List<ThinningRule>();
            var mdis = MediaDescriptionInternal.GetMediaDescriptionsInternal(mediaDescription);
            foreach (var item in mdis)
            {
                // Only layers with stored info contribute, in layer order. The result is empty
                // when none are stored. An info read back from disk (the .dsc, or a loaded file)
                // carries no rule and gets ThinningRule.Default, whose layer is 0: on a higher
                // layer that rule is not the layer's own, and writing by it would put a second
                // copy of each frame into layer 0. Such a layer has no rule until a plan gives it
                // one (AddOrUpdateChannelThinningPlan).
                if (TryGetMediaDescriptionInfo(item, out var mdInfo) && mdInfo.ThinningRule.ThinningLayer == item.ThinningLayer)
                {
                    result.Add(mdInfo.ThinningRule);
                }
            }

            return result;
        }

        /// <summary>
        /// Concurrent dictionary, so single reads and writes need no extra lock.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<MediaDescriptionInternal, MediaDescriptionInfo> _infoMap = new System.Collections.Concurrent.ConcurrentDictionary<MediaDescriptionInternal, MediaDescriptionInfo>();

        /// <summary>
        /// ToArray takes a snapshot, so later map changes do not reach the returned list.
        /// </summary>
        public MediaDescriptionList ToMediaDescriptionList()
        {
            return new MediaDescriptionList(_infoMap.ToArray());
        }

        /// <summary>
        /// Merges rather than replaces: listed keys are overwritten and keys that are not listed
        /// stay. A null value throws partway through, and entries already applied are kept.
        /// </summary>
        public void UpdateFromMediaDescriptionList(MediaDescriptionList mediaDescriptionList)
        {
            foreach (var item in mediaDescriptionList.Pairs)
            {
                SetInfoForMediaDescription(item.Key, item.Value);
            }
        }
    }

    internal class MediaHeaderUtils
    {
        /// <summary>
        /// Builds a header-plus-payload buffer for one chunk at cuFilePosition. Example: position
        /// 1000, header size H and payload 500 give a next position of 1000 + H + 500. The header
        /// goes at the buffer's Offset and the payload at Offset + H.
        /// </summary>
        public static IReferencedBytes GetMediaHeaderAndPayloadBytes(MediaChunkInternal mediaChunk, long cuFilePosition, long prevFilePosition, IBytesMemoryManager bytesMemoryManager)
        {
            IReferencedBytes referencedBytes = null;
            var mediaSample = mediaChunk.Chunk;
            var frameInfo = mediaSample.FrameInfo;

            // DelayLog times each step.
            var delayLog = new DelayLog(1500);
            delayLog.Start("");

            var payloadLength = mediaSample.TotalBytesLength;
            var mediaHeader = new FileMediaChunkHeader(
                cuFilePosition, //CurFilePosition
                 payloadLength,
                 prevFilePosition,
                 frameInfo.PayloadTimeUtc,
                 frameInfo.DependenciesCount,
                 mediaChunk.SequenceNumber
                    );


            delayLog.Stop("new FileMediaChunkHeader");

            delayLog.Start("");
            var mediaHeadeLength = FileMediaChunkHeader.ToBytesLength;
            // Total length must be set before bytesCount and the next position are derived from
            // it.
            mediaHeader.SetHeaderTotalLength(mediaHeadeLength);
            delayLog.Stop("SetHeaderTotalLength");

            var bytesCount = mediaHeader.HeaderTotalLength + payloadLength;

            delayLog.Start("");
            // Must come before ToBytes, because the header writes the next position into the
            // buffer.
            mediaHeader.SetNextFilePosition(cuFilePosition + bytesCount);
            delayLog.Stop("SetNextFilePosition");

            #region Составление массива байт

            delayLog.Start("");
            // Buffer comes from the memory manager and is returned to the caller with the header
            // and payload filled in.
            referencedBytes = bytesMemoryManager.CreateReferencedBytes(bytesCount);
            delayLog.Stop($"bytesMemoryManager.CreateReferencedBytes in bytes = {bytesCount}");

            delayLog.Start("");
            mediaHeader.ToBytes(referencedBytes.Buffer, referencedBytes.Offset);
            delayLog.Stop("mediaHeader.ToBytes, mediaHeadeLength");

            delayLog.Start("");
            var buffer = referencedBytes.Buffer;
            var dstOffset = referencedBytes.Offset + mediaHeader.HeaderTotalLength;
            mediaSample.ToBytes(buffer, dstOffset);
            #endregion
            delayLog.Stop($"Buffer.BlockCopy in bytes = {bytesCount}");

            return referencedBytes;
        }
    }

    internal class NewArchiveConstants
    {
        public const long TimeOffsetThresholdMin = 20;
        /// <summary>
        /// 2 × 60 × 1000 = 120,000 ms, which is two minutes.
        /// </summary>
        public const int FileCloseThresholdMs = 2 * 60 * 1000;
        /// <summary>
        /// Количетсво сохраняемых (в памяти) файлов
        /// </summary>
        public const int FileLinksCacheSizeMbX64 = 256 * 80;
        /// <summary>
        /// Works out to 128, against 20,480 for the x64 value.
        /// </summary>
        public const int FileLinksCacheSizeMbX86 = 8 * 16;
        public const int CreateNewFileFolderIntervalHours = 24; //24 часа
        /// <summary>
        /// 5 × 60 = 300 files, the kind of value FolderCreateController takes as its per-folder
        /// maximum.
        /// </summary>
        public const int CreateNewFileFolderFilesCount = 5 * 60;
        /// <summary>
        /// Константа дополнительного резерва на диске по отношению к размеру Storage.
        /// </summary>
        public const long AdditionalKeepFreeSpaceInBytes = 1024 * 1024 * 1024 * 2L;
        public const int TimeBetweenLinksOrFragmentsSecs = 3;

        public const double TimeBetweenThinningFragmentsSecs = 60d;

        /// <summary>
        /// 1000 × 100 = 100,000 results.
        /// </summary>
        public const int FindFragmentsMaxResultsReturn = 1000 * 100;

        /// <summary>
        /// Если запрос пришел в течении промежутка от LastAddFileTime до UseOnlyLinksThresholdMs, 
        /// и в массиве link`ом найдено значение, то проверяем фрагменты,
        /// иначе возвращаем только файлы без проверки 
        /// </summary>
        public const int UseOnlyLinksThresholdMs = 400;

        /// <summary>
        /// Если ФС с объемом памяти >= BigIndexSizeThresholdMb, то создается Big индекс. Иначе N в кубе.
        /// </summary>
        public const long MinBytesInBigIndex = 1024L * 1024;

        /// <summary>
        /// 2 GiB, computed in long arithmetic through the 2L factor.
        /// </summary>
        public const long MaxRepairedBytes = 2L * 1024 * 1024 * 1024;

        public const int DefaultFileLinksLength = 128;


        /// <summary>
        /// при тестах на 32Гб дисках наблюдалась не оптимальная работа, при создании
        /// badIndex в некоторых случаях на 32Гб диске получался индекс размером 224, при этом
        /// файлов создавалось 180, что не оптимально. Из-за этого решили добавить еще условий 
        /// минимального количества в файле и минимального объёма для создания big индекса.
        /// 
        /// На маленьких диаметров (до 32Gb включительно) используется N в кубе.
        /// 06/12/2016
        /// </summary>
        public const int MinFilesInBigIndex = 1000;

        public const int MaxFilesInOneFileStorage = 50000;

        /// <summary>
        /// GetMediaDescriptionsInternal makes one key per layer from 0 up to this count minus one.
        /// </summary>
        public const int MaxThinningLayers = 3;

        public const int SequentialWriteFramesCount = 10;
        /// <summary>
        /// 500 тысяч MediaDescriptions.
        /// </summary>
        public const int MaxMediaDescriptionsCount = 500000;
        /// <summary>
        /// 24 × 60 = 1,440 minutes, which is one day.
        /// </summary>
        public const int MaxTimeDiffForAppendFileToClosestStorageInMins = 24 * 60;
    }

    /// <summary>
    /// A recorded time span of a file, stored as two DateTime values.
    /// </summary>
    internal struct RecordFragmentInternal
    {
        public readonly DateTime FromTimeUtc;
        public readonly DateTime ToTimeUtc;
        public RecordFragmentInternal(DateTime fromTimeUtc, DateTime toTimeUtc)
        {
            FromTimeUtc = fromTimeUtc;
            ToTimeUtc = toTimeUtc;
        }

        /// <summary>
        /// Two longs, because each DateTime is stored through ToBinary, which gives 16 bytes.
        /// FileLinks multiplies this by the fragment count.
        /// </summary>
        public int ToBytesLength
        {
            get
            {
                return sizeof(long) + sizeof(long);
            }
        }

        public bool IsSame(object other)
        {
            if (!(other is RecordFragmentInternal)) return false;

            var result = (RecordFragmentInternal)other;

            // DateTime.Equals compares ticks only, so the same instants with a different Kind
            // still match.
            return ToTimeUtc.Equals(result.ToTimeUtc) && FromTimeUtc.Equals(result.FromTimeUtc);
        }
    }

    /// <summary>
    /// Blittable form of RecordFragmentInternal for FilesKeeper's unmanaged storage, with each time
    /// held as its ToBinary value.
    /// </summary>
    internal struct RecordFragmentInternalUnmanaged
    {
        public long FromTimeUtc;
        public long ToTimeUtc;
        public RecordFragmentInternalUnmanaged(long fromTimeUtc, long toTimeUtc)
        {
            FromTimeUtc = fromTimeUtc;
            ToTimeUtc = toTimeUtc;
        }

        /// <summary>
        /// FromBinary reverses ToBinary, bringing back both ticks and Kind.
        /// </summary>
        public static RecordFragmentInternal ConvertFrom(RecordFragmentInternalUnmanaged recordFragmentInternalUnmanaged)
        {
            return new RecordFragmentInternal(
                DateTime.FromBinary(recordFragmentInternalUnmanaged.FromTimeUtc),
                DateTime.FromBinary(recordFragmentInternalUnmanaged.ToTimeUtc));
        }

        public static RecordFragmentInternalUnmanaged ConvertFrom(RecordFragmentInternal recordFragmentInternal)
        {
            return new RecordFragmentInternalUnmanaged(
                recordFragmentInternal.FromTimeUtc.ToBinary(),
                recordFragmentInternal.ToTimeUtc.ToBinary());
        }

        /// <summary>
        /// Keeps order and length, and an empty array gives an empty array.
        /// </summary>
        public static RecordFragmentInternal[] ConvertFrom(RecordFragmentInternalUnmanaged[] recordFragmentsInternalUnmanaged)
        {
            RecordFragmentInternal[] result = new RecordFragmentInternal[recordFragmentsInternalUnmanaged.Length];

            for (int i = 0; i < recordFragmentsInternalUnmanaged.Length; i++)
            {
                result[i] = ConvertFrom(recordFragmentsInternalUnmanaged[i]);
            }

            return result;
        }

        public static RecordFragmentInternalUnmanaged[] ConvertFrom(RecordFragmentInternal[] recordFragmentsInternal)
        {
            RecordFragmentInternalUnmanaged[] result = new RecordFragmentInternalUnmanaged[recordFragmentsInternal.Length];

            for (int i = 0; i < recordFragmentsInternal.Length; i++)
            {
                result[i] = ConvertFrom(recordFragmentsInternal[i]);
            }

            return result;
        }
    }
}
