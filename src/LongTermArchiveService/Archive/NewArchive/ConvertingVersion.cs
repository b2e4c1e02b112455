/*
 * A major and minor version byte pair, written and read by VersionUtils in serialized headers. Two
 * versions compare equal by value.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    public class ConvertingVersion
    {
        public byte MajorVersion;
        public byte MinorVersion;

        protected bool Equals(ConvertingVersion other)
        {
            return MajorVersion == other.MajorVersion && MinorVersion == other.MinorVersion;
        }

        /// <summary>
        /// Returns true only for the same runtime type with both bytes equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ConvertingVersion) obj);
        }


        /// <summary>
        /// For example, major 1 and minor 11 give "v1.11".
        /// </summary>
        public override string ToString()
        {
            return string.Format("v{0}.{1}", MajorVersion, MinorVersion);
        }
    }
}
