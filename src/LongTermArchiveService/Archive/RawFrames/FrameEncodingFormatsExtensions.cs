/*
 * Classifies FrameEncodingFormats values by codec family and by frame kind. Each test compares
 * against an explicit list of enum values, so a new value joins no group until it is added to
 * these lists. ToNotLocalizedString uses the family tests to name a codec.
 */
namespace LongTermArchiveService.Archive.RawFrames
{
    public static class FrameEncodingFormatsExtensions
    {
        /// <summary>
        /// MJPEG is left out. Only the H.264, MPEG-4, HEVC and MxPEG values count as codecs with
        /// dependent frames.
        /// </summary>
        public static bool IsVideoCodecWithDependencies(this FrameEncodingFormats format)
        {
            return format.IsH264() || format.IsMpeg4() || format.IsHevc() || format.IsMxPeg();
        }

        public static bool IsDependentFrame(this FrameEncodingFormats format)
        {
            return format.IsPFrame() || format.IsBFrame();
        }

        public static bool IsIFrame(this FrameEncodingFormats format)
        {
            return format == FrameEncodingFormats.H264_I ||
                   format == FrameEncodingFormats.HevcI ||
                   format == FrameEncodingFormats.MPEG4_I ||
                   format == FrameEncodingFormats.MxPegI;
        }

        public static bool IsPFrame(this FrameEncodingFormats format)
        {
            return format == FrameEncodingFormats.H264_P ||
                   format == FrameEncodingFormats.HevcP ||
                   format == FrameEncodingFormats.MPEG4_P ||
                   format == FrameEncodingFormats.MxPegP;
        }

        /// <summary>
        /// Only H.264 and HEVC have B values in these lists.
        /// </summary>
        public static bool IsBFrame(this FrameEncodingFormats format)
        {
            return format == FrameEncodingFormats.H264_B || format == FrameEncodingFormats.HevcB;
        }


        public static bool IsH264(this FrameEncodingFormats format)
        {
            return format == FrameEncodingFormats.H264_I ||
                   format == FrameEncodingFormats.H264_P ||
                   format == FrameEncodingFormats.H264_B;
        }


        public static bool IsHevc(this FrameEncodingFormats format)
        {
            return format == FrameEncodingFormats.HevcI || format == FrameEncodingFormats.HevcP ||
                   format == FrameEncodingFormats.HevcB;
        }


        public static bool IsMpeg4(this FrameEncodingFormats format)
        {
            return format == FrameEncodingFormats.MPEG4_I || format == FrameEncodingFormats.MPEG4_P;
        }


        public static bool IsMjpeg(this FrameEncodingFormats format)
        {
            return format == FrameEncodingFormats.MJPEG;
        }


        public static bool IsMxPeg(this FrameEncodingFormats format)
        {
            return format == FrameEncodingFormats.MxPegI || format == FrameEncodingFormats.MxPegP;
        }

        /// <summary>
        /// The checks run in order and return the first family that matches. For example, HevcB
        /// gives "H.265/HEVC", and a value in no family gives an empty string.
        /// </summary>
        public static string ToNotLocalizedString(this FrameEncodingFormats format)
        {
            if (format.IsMjpeg()) return "MJPEG";
            if (format.IsMpeg4()) return "MPEG4";
            if (format.IsH264()) return "H.264";
            if (format.IsHevc()) return "H.265/HEVC";
            if (format.IsMxPeg()) return "MxPEG";
            return string.Empty;
        }
    }
}
