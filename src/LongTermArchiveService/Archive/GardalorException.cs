/*
 * Exception type for the archive code. It offers the usual constructors, including the protected
 * serialization constructor, which together with [Serializable] lets instances pass through binary
 * serialization.
 */
using System.Runtime.Serialization;

namespace LongTermArchiveService.Archive;

[Serializable]
public class GardalorException : ApplicationException
{
    public GardalorException() { }
    public GardalorException(string message) : base(message) { }
    public GardalorException(string message, Exception inner) : base(message, inner) { }
    protected GardalorException(
    SerializationInfo info,
    StreamingContext context) : base(info, context) { }
}
