/*
 * Identifies a cached archive entry by two content hashes, a length, two GUIDs and a signature
 * node. Equals and GetHashCode use only the GUID pair, while EqualsBoxed also compares the hashes
 * and length.
 */
using System;

namespace ArchiveCore
{
	internal struct CacheKey : IEquatable<CacheKey>
	{
		public readonly ContentHash FirstHash;
		public readonly ContentHash SecondHash;
		public readonly long Length;
		public readonly Guid PrimaryId;
		public readonly Guid SecondaryId;
		public readonly ArchiveNode Signature;

		/// <summary>
		/// The secondary GUID comes before the primary one in the argument list, unlike the field
		/// order.
		/// </summary>
		public CacheKey(ContentHash firstHash, ContentHash secondHash, long length, Guid secondaryId, Guid primaryId, ArchiveNode signature)
		{
			FirstHash = firstHash;
			SecondHash = secondHash;
			Length = length;
			SecondaryId = secondaryId;
			PrimaryId = primaryId;
			Signature = signature;
		}

		public int GetSerializedSize()
		{
			// 8 covers the long Length and 32 covers the two 16-byte GUIDs; the signature adds its
			// own size.
			return SizeCalculator.GetHeaderSize()
				+ FirstHash.GetSize()
				+ SecondHash.GetSize()
				+ 8 + 32
				+ Signature.GetSize();
		}

		public bool EqualsBoxed(object other)
		{
			if (!(other is CacheKey))
			{
				return false;
			}
			CacheKey key = (CacheKey)other;
			// Stricter than Equals because hashes and length must also match, though Signature is
			// still not compared.
			if (FirstHash.EqualsBoxed(key.FirstHash) && SecondHash.EqualsBoxed(key.SecondHash) && Length.Equals(key.Length) && PrimaryId.Equals(key.PrimaryId))
			{
				return SecondaryId.Equals(key.SecondaryId);
			}
			return false;
		}

		public bool Equals(CacheKey other)
		{
			if (PrimaryId.Equals(other.PrimaryId))
			{
				return SecondaryId.Equals(other.SecondaryId);
			}
			return false;
		}

		public override bool Equals(object other)
		{
			if (!(other is CacheKey))
			{
				return false;
			}
			return Equals((CacheKey)other);
		}

		public override int GetHashCode()
		{
			// Hashes only the GUIDs to stay consistent with Equals, so keys that differ only in
			// hashes or length collide and compare equal.
			return PrimaryId.GetHashCode() * 31 + SecondaryId.GetHashCode();
		}
	}
}
