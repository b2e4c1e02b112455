/*
 * Holds an archive record's retention policy, id, path and file options, and computes the byte
 * size the record takes when serialized.
 */
namespace ArchiveCore
{
	using System;
	using System.Text;

	internal class ArchiveRecord
	{
		public readonly RetentionPolicy Retention;
		public readonly Guid Id;
		public readonly string Path;
		public readonly FileOptions Options;

		public ArchiveRecord(RetentionPolicy retention, Guid id, string path, FileOptions options = null)
		{
			Retention = retention;
			Id = id;
			Path = path;
			Options = options ?? FileOptions.Default;
		}

		public int ComputeSerializedSize()
		{
			// Sums the version info length, the policy's byte length, 16 bytes for the Guid, a
			// fixed 4 bytes and the UTF-16 length of Path; a 5-character path adds 10 bytes.
			return SizeCalculator.VersionInfoLength() + Retention.ToBytesLength() + 16 + 4 + Encoding.Unicode.GetByteCount(Path);
		}

		public static ArchiveRecord Empty = new ArchiveRecord(RetentionPolicy.MinDeepness, Guid.Empty, string.Empty, FileOptions.Default);
	}
}
