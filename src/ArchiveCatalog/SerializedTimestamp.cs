/*
 * Holds the same time and offset pair as FrameTimestamp in public writable fields, and converts
 * single values and whole arrays between the two forms. Both directions pass through
 * DateTime.FromBinary or ToBinary rather than copying the long directly.
 */
namespace ArchiveCatalog
{
    internal struct SerializedTimestamp
    {
        /// <summary>
        /// Value in DateTime.ToBinary form, decoded by ToTimestamp.
        /// </summary>
        public long binaryTime;

        public long frameOffset;

        public SerializedTimestamp(long time, long length)
        {
            binaryTime = time;
            frameOffset = length;
        }

        public static SerializedTimestamp FromTimestamp(FrameTimestamp val)
        {
            return new SerializedTimestamp(val.ToDateTime().ToBinary(), val.frameOffset);
        }

        public static FrameTimestamp ToTimestamp(SerializedTimestamp val)
        {
            return new FrameTimestamp(System.DateTime.FromBinary(val.binaryTime), val.frameOffset);
        }

        /// <summary>
        /// Builds a new array of the same length and converts element by element, so an empty input
        /// gives an empty array.
        /// </summary>
        public static FrameTimestamp[] ToTimestamps(SerializedTimestamp[] val)
        {
            FrameTimestamp[] array = new FrameTimestamp[val.Length];
            for (int i = 0; i < val.Length; i++)
            {
                array[i] = ToTimestamp(val[i]);
            }
            return array;
        }

        /// <summary>
        /// Mirror of ToTimestamps; a null array throws NullReferenceException when its Length is
        /// read.
        /// </summary>
        public static SerializedTimestamp[] FromTimestamps(FrameTimestamp[] val)
        {
            SerializedTimestamp[] array = new SerializedTimestamp[val.Length];
            for (int i = 0; i < val.Length; i++)
            {
                array[i] = FromTimestamp(val[i]);
            }
            return array;
        }
    }
}
