/*
 * Exception thrown when a frame does not continue the dependency chain of the frames before it, as
 * RawFramesFlowDependsValidator checks. Each constructor passes straight to the base class.
 */
using System.Runtime.Serialization;

namespace LongTermArchiveService.Archive.RealTimeFrameProviding
{
    [Serializable]
    public class DependenciesException : GardalorException
    {
        public DependenciesException()
        {
        }

        public DependenciesException(string message)
            : base(message)
        {
        }

        public DependenciesException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected DependenciesException(SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
