/*
 * Converts pairs of file header and drive info into FileSnapshot objects holding the header's
 * chunk and the drive's current file position as a key.
 */
namespace ArchiveCore
{
	internal class DriveFileMapper
	{
		public FileHeaderInfo Header;
		public DriveInfoSource DriveInfo;

		public static FileSnapshot[] ToSnapshots(DriveFileMapper[] data)
		{
			FileSnapshot[] res = new FileSnapshot[data.Length];
			for (int i = 0; i < res.Length; i++)
				res[i] = ToSnapshot(data[i]);

			return res;
		}

		public static FileSnapshot ToSnapshot(DriveFileMapper data)
		{
			// A null entry maps to a null snapshot instead of throwing.
			return data == null ? null : new FileSnapshot
				{
					MediaChunk = data.Header.Chunk,
					ChunkHeader = new LongKey(data.DriveInfo.CurFilePosition)
				};
		}
	}
}
