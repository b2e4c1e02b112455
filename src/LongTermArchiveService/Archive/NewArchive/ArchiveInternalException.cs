/*
 * The exception thrown for internal archive failures, for example when VersionUtils.ReadVersion
 * does not find its marker byte. Each constructor only passes its arguments to GardalorException.
 */
using System;
using System.Runtime.Serialization;

namespace LongTermArchiveService.Archive.NewArchive
{
    [Serializable]
    public class ArchiveInternalException : GardalorException
    {
        public ArchiveInternalException()
        {
        }

        public ArchiveInternalException(string message) : base(message)
        {
        }

        public ArchiveInternalException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// This constructor lets a [Serializable] exception be rebuilt from SerializationInfo.
        /// </summary>
        protected ArchiveInternalException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
