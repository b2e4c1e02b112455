/*
 * Per-frame metadata: payload time, frame id, encoding format, dependency count and a flag telling
 * whether the source stream has B-frames. MediaChunk carries a FrameInfo, reads IsDependent from
 * DependenciesCount, and serializes the frame id, the format and the B-frame flag, but not the
 * time or the count.
 */
using System;
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace LongTermArchiveService.Archive.NewArchive
{
    public class FrameInfo
    {
        /// <summary>
        /// Null means unknown. MediaChunk.FromBytes leaves it null when a record has no flag slot.
        /// </summary>
        private bool? _isSourceStreamHasBFrames;


        public DateTime PayloadTimeUtc;

        /// <summary>
        /// MediaChunk.IsDependent tests this for a value above 0. MediaChunk.FromBytes sets it to
        /// -1, which counts as independent.
        /// </summary>
        public int DependenciesCount;

        public readonly FrameId FrameId;

        public readonly FrameEncodingFormats FrameEncodingFormats;


        public FrameInfo(DateTime payloadTimeUtc, FrameId frameId, int dependenciesCount,
                         FrameEncodingFormats frameEncodingFormats, bool? isSourceStreamHasBFrames)
        {
            PayloadTimeUtc = payloadTimeUtc;
            FrameId = frameId;
            DependenciesCount = dependenciesCount;
            FrameEncodingFormats = frameEncodingFormats;
            _isSourceStreamHasBFrames = isSourceStreamHasBFrames;
        }

        /// <summary>
        /// This overload sets the flag to false, not to unknown (null).
        /// </summary>
        public FrameInfo(DateTime payloadTimeUtc, FrameId frameId, int dependenciesCount,
                         FrameEncodingFormats frameEncodingFormats):this(payloadTimeUtc, frameId, dependenciesCount, frameEncodingFormats, false)
        {
        }
        
        /// <summary>
        /// Uses a default FrameId and H264_I as the format.
        /// </summary>
        public FrameInfo(DateTime payloadTimeUtc, int dependenciesCount) : this(payloadTimeUtc, default(FrameId), dependenciesCount, FrameEncodingFormats.H264_I, false)
        {

        }


        /// <summary>
        /// The getter reports an unknown value (null) as false. The setter stores only true or
        /// false, so once it is set, the unknown state cannot be restored.
        /// </summary>
        public bool IsSourceStreamHasBFrames
        {
            get {
                return _isSourceStreamHasBFrames ?? false;
            }
            set {
                _isSourceStreamHasBFrames = value;
            }
        }
    }
}
