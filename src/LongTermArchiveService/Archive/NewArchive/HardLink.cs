using System.Runtime.CompilerServices;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Класс однозначно задает положение одного медиаинтервала в файле.
    /// </summary>
    class HardLink
    {
        /// <summary>
        /// Fixed marker that begins a serialized link, telling a link chunk apart from frame data.
        /// </summary>
        public static readonly byte[] HardLinkHeaderBytes = new byte[]
        {
            95, 218, 223, 101, 65, 223, 163, 219, 20, 226, 119, 124, 249, 6, 155, 115, 116, 28, 99, 213, 195, 234, 175, 23, 117, 243,
            155, 71, 0, 26, 26, 112
        };

        /// <summary>
        /// Позиция начальная (смещение) интервала в байтах в файле, в котором лежит данный интервал.
        /// </summary>
        public readonly long Position;
        /// <summary>
        /// Длина медиаинтервала в байтах.
        /// </summary>
        public readonly long Length;

        public readonly FileInitializer File;

        public HardLink()
        {}

        public HardLink(long position, long length, FileInitializer file)
        {
            Position = position;
            Length = length;
            File = file;
        }

        /// <summary>
        /// Serialized size: file identity, 16 bytes for position and length, and the marker.
        /// </summary>
        public static int ToBytesLength => FileInitializer.ToBytesLength + (16) + HardLinkHeaderBytes.Length;

        /// <summary>
        /// Matches only data of exactly the link size that begins with the marker bytes.
        /// </summary>
        public static bool IsBytesStartsWithHardLinkHeader(IReferencedBytes referencedBytes)
        {
            if (referencedBytes.Length != ToBytesLength)
            {
                return false;
            }

            for (int i = 0; i < HardLinkHeaderBytes.Length; i++)
            {
                if (HardLinkHeaderBytes[i] != referencedBytes[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
