namespace LongTermArchiveService.Archive.RealTimeFrameProviding
{
    /// <summary>
    /// Identifies a frame in its source's stream: the source, the frame's number in that stream and
    /// its place in its dependency chain (0 for an independent frame). 24 bytes when stored.
    /// </summary>
    [Serializable]
    public struct FrameId : IEquatable<FrameId>
    {
        /// <summary>
        /// All zero: empty Guid, number 0, count 0. It equals default(FrameId).
        /// </summary>
        public static readonly FrameId Empty = new FrameId();

        public Guid SourceId;
        public int Number;
        public int DependenciesCount;

        public FrameId(Guid sourceId, int number, int dependenciesCount)
        {
            SourceId = sourceId;
            Number = number;
            DependenciesCount = dependenciesCount;
        }

        public byte[] ToByteArray()
        {
            // Layout: 16 Guid bytes, then Number at 16 and DependenciesCount at 20, each 4 bytes
            // in BitConverter's machine byte order.
            var bytes = new byte[24];
            Buffer.BlockCopy(SourceId.ToByteArray(), 0, bytes, 0, 16);
            Buffer.BlockCopy(BitConverter.GetBytes(Number), 0, bytes, 16, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(DependenciesCount), 0, bytes, 20, 4);
            return bytes;
        }

        /// <summary>
        /// Reads the layout ToByteArray writes. Needs offset + 24 &lt;= bytes.Length and a reader
        /// with the writer's byte order.
        /// </summary>
        public void FromByteArray(byte[] bytes, int offset)
        {
            SourceId = new Guid(new ReadOnlySpan<byte>(bytes, offset, 16));
            Number = BitConverter.ToInt32(bytes, offset + 16);
            DependenciesCount = BitConverter.ToInt32(bytes, offset + 20);
        }

        public bool Equals(FrameId other)
        {
            return SourceId == other.SourceId && Number == other.Number && DependenciesCount == other.DependenciesCount;
        }

        public override bool Equals(object obj) => obj is FrameId other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(SourceId, Number, DependenciesCount);

        public static bool operator ==(FrameId left, FrameId right) => left.Equals(right);

        public static bool operator !=(FrameId left, FrameId right) => !left.Equals(right);
    }
}
