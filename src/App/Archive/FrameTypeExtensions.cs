/*
 * Extension methods that sort FrameEncodingFormats values by codec family (H.264, HEVC, MPEG4,
 * MxPEG, MJPEG) and by frame kind (intra, P or B), and map a value to a codec display name. Each
 * family or kind check compares against a fixed set of enum members. IsSupportedFormat,
 * IsPredictiveFrame and GetFormatName are built only from those checks, so a new enum member must
 * be added to every set it belongs to, or the combined checks will miss it.
 */
#nullable enable
using LongTermArchiveService.Archive;

namespace App.Archive
{
    public static class FrameTypeExtensions
    {
        /// <summary>
        /// MJPEG is not in this set, so IsSupportedFormat(MJPEG) is false even though GetFormatName
        /// still returns a name for it.
        /// </summary>
        public static bool IsSupportedFormat(this FrameEncodingFormats format) =>
            format.IsH264() || format.IsMpeg4() || format.IsHevc() || format.IsMxPeg();

        /// <summary>
        /// Only H.264 and HEVC have B-frame members, so for MPEG4 and MxPEG this reduces to
        /// IsPFrame; intra frames and MJPEG give false.
        /// </summary>
        public static bool IsPredictiveFrame(this FrameEncodingFormats format) =>
            format.IsPFrame() || format.IsBFrame();

        /// <summary>
        /// Checks whether <paramref name="format"/> is a sync frame format. Returns <c>true</c>
        /// for I-frames in any codec, not only AVC/H.264.
        /// </summary>
        public static bool IsIntraFrame(this FrameEncodingFormats format)
        {
            switch (format)
            {
                case FrameEncodingFormats.H264_I:
                case FrameEncodingFormats.HevcI:
                case FrameEncodingFormats.MPEG4_I:
                case FrameEncodingFormats.MxPegI:
                    return true;
                // Every other value gives false, including MJPEG and all P- and B-frame members.
                default: return false;
            }
        }

        public static bool IsPFrame(this FrameEncodingFormats format)
        {
            switch (format)
            {
                case FrameEncodingFormats.H264_P:
                case FrameEncodingFormats.HevcP:
                case FrameEncodingFormats.MPEG4_P:
                case FrameEncodingFormats.MxPegP:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// MPEG4 and MxPEG have no B-frame member, so only these two values match.
        /// </summary>
        public static bool IsBFrame(this FrameEncodingFormats format) =>
            format == FrameEncodingFormats.H264_B || format == FrameEncodingFormats.HevcB;

        /// <summary>
        /// Returns <c>true</c> if <paramref name="format"/> is either <see cref="FrameEncodingFormats.H264_I"/>
        /// or <see cref="FrameEncodingFormats.H264_P"/> or <see cref="FrameEncodingFormats.H264_B"/>.
        /// </summary>
        public static bool IsH264(this FrameEncodingFormats format) =>
            format == FrameEncodingFormats.H264_I || format == FrameEncodingFormats.H264_P
            || format == FrameEncodingFormats.H264_B;

        /// <summary>
        /// Returns <c>true</c> if <paramref name="format"/> is either <see cref="FrameEncodingFormats.HevcI"/>
        /// or <see cref="FrameEncodingFormats.HevcP"/> or <see cref="FrameEncodingFormats.HevcB"/>.
        /// </summary>
        public static bool IsHevc(this FrameEncodingFormats format) =>
            format == FrameEncodingFormats.HevcI || format == FrameEncodingFormats.HevcP
            || format == FrameEncodingFormats.HevcB;

        /// <summary>
        /// MPEG4 has only intra and P members here, so no B-frame value counts as MPEG4.
        /// </summary>
        public static bool IsMpeg4(this FrameEncodingFormats format) =>
            format == FrameEncodingFormats.MPEG4_I || format == FrameEncodingFormats.MPEG4_P;

        public static bool IsMjpeg(this FrameEncodingFormats format) => format == FrameEncodingFormats.MJPEG;

        public static bool IsMxPeg(this FrameEncodingFormats format) =>
            format == FrameEncodingFormats.MxPegI || format == FrameEncodingFormats.MxPegP;

        /// <summary>
        /// The families are disjoint sets, so the order of the checks does not change the result;
        /// for example HevcB fails the MJPEG, MPEG4 and H.264 checks and returns H.265/HEVC.
        /// </summary>
        public static string GetFormatName(this FrameEncodingFormats format)
        {
            if (format.IsMjpeg())
            {
                return "MJPEG";
            }

            if (format.IsMpeg4())
            {
                return "MPEG4";
            }


            if (format.IsH264())
            {
                return "H.264";
            }

            if (format.IsHevc())
            {
                return "H.265/HEVC";
            }

            if (format.IsMxPeg())
            {
                return "MxPEG";
            }

            // A value in no family gives an empty string rather than an exception.
            return string.Empty;
        }
    }
}
