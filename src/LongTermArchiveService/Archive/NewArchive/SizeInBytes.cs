namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Sizes of the values BytesConvertingUtils writes.
    /// </summary>
    internal static class SizeInBytes
    {
        public const int Bool = 1;
        public const int Int32 = 4;
        public const int Long = 8;
        public const int Double = 8;
        public const int Guid = 16;
    }
}
