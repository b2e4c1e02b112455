/*
 * Binary serialization helpers around BinaryFormatter. Every public entry point passes through two
 * private SerializeInternal and two DeserializeInternal overloads. The plain overloads check their
 * arguments and let failures propagate. The Try variants do no checking and catch only
 * ThreadAbortException, so other errors still reach the caller. An optional SerializationBinder
 * goes straight to the formatter, and GetDeepCopy clones an object by writing it to a memory
 * stream and reading it back.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace LongTermArchiveService.Archive;
public static class SerializationHelper
{
    #region Serialization API

    /// <summary>
    /// Returns the serialized bytes of the whole object graph and throws for null.
    /// </summary>
    public static byte[] Serialize(object obj)
    {
        if (obj == null) throw new ArgumentNullException("obj");

        return SerializeInternal(obj);
    }

    public static void Serialize(Stream stream, object obj)
    {
        if (stream == null) throw new ArgumentNullException("stream");
        if (obj == null) throw new ArgumentNullException("obj");

        SerializeInternal(stream, obj, null);
    }

    public static void Serialize(Stream stream, object obj, SerializationBinder sb)
    {
        if (stream == null) throw new ArgumentNullException("stream");
        if (obj == null) throw new ArgumentNullException("obj");
        if (sb == null) throw new ArgumentNullException("sb");

        SerializeInternal(stream, obj, sb);
    }

    public static object Deserialize(byte[] bytes)
    {
        if (bytes == null) throw new ArgumentNullException("bytes");

        return DeserializeInternal<object>(bytes);
    }

    public static object Deserialize(byte[] bytes, SerializationBinder sb)
    {
        if (bytes == null)
            throw new ArgumentNullException("bytes");
        if (sb == null)
            throw new ArgumentNullException("sb");

        return DeserializeInternal<object>(bytes, sb);
    }

    /// <summary>
    /// This overload does no null check of its own, so a null stream is passed on to
    /// BinaryFormatter.Deserialize.
    /// </summary>
    public static object Deserialize(Stream stream)
    {
        return DeserializeInternal<object>(stream);
    }

    public static object Deserialize(Stream stream, SerializationBinder sb)
    {
        if (stream == null) throw new ArgumentNullException("stream");
        if (sb == null) throw new ArgumentNullException("sb");

        return DeserializeInternal<object>(stream, sb);
    }

    /// <summary>
    /// The generic overloads cast the result to T, so a stream holding another type throws only
    /// after the whole graph has been read.
    /// </summary>
    public static T Deserialize<T>(byte[] bytes) where T : class
    {
        if (bytes == null) throw new ArgumentNullException("bytes");

        return DeserializeInternal<T>(bytes);
    }

    public static T Deserialize<T>(byte[] bytes, SerializationBinder sb)
    {
        if (bytes == null)
            throw new ArgumentNullException("bytes");
        if (sb == null)
            throw new ArgumentNullException("sb");

        return DeserializeInternal<T>(bytes, sb);
    }

    public static T Deserialize<T>(Stream stream)
    {
        if (stream == null) throw new ArgumentNullException("stream");

        return DeserializeInternal<T>(stream);
    }

    public static T Deserialize<T>(Stream stream, SerializationBinder sb)
    {
        if (stream == null) throw new ArgumentNullException("stream");
        if (sb == null) throw new ArgumentNullException("sb");

        return DeserializeInternal<T>(stream, sb);
    }


    /// <summary>
    /// Only ThreadAbortException is caught. Any other serialization exception propagates.
    /// </summary>
    public static byte[] TrySerialize(object obj)
    {
        try
        {
            return SerializeInternal(obj);
        }
        catch (ThreadAbortException)
        {
            /*обеспечение требования runtime .net*/
        }
        return null;
    }

    public static string TrySerializeBase64(object obj)
    {
        try
        {
            var bytes = SerializeInternal(obj);
            // Converts the serialized bytes to Base64 text. TryDeserializeBase64 reverses this.
            return bytes == null ? null : Convert.ToBase64String(bytes);
        }
        catch (ThreadAbortException)
        { /*обеспечение требования runtime .net*/ }
        return null;
    }

    public static object TryDeserializeBase64(string str)
    {
        try
        {
            // Convert.FromBase64String throws FormatException for malformed text and
            // ArgumentNullException for null. Neither is caught here.
            return DeserializeInternal<object>(Convert.FromBase64String(str));
        }
        catch (ThreadAbortException)
        { /*обеспечение требования runtime .net*/ }

        return null;
    }

    public static object TryDeserialize(byte[] bytes)
    {
        try
        {
            return DeserializeInternal<object>(bytes);
        }
        catch (ThreadAbortException)
        {
            /*обеспечение требования runtime .net*/
        }

        return null;
    }

    public static object TryDeserialize(byte[] bytes, SerializationBinder sb)
    {
        try
        {
            return DeserializeInternal<object>(bytes, sb);
        }
        catch (ThreadAbortException)
        {
            /*обеспечение требования runtime .net*/
        }

        return null;
    }

    /// <summary>
    /// Reads from the stream's current Position, so a stream that was just written must be rewound
    /// first.
    /// </summary>
    public static object TryDeserialize(MemoryStream stream)
    {
        try
        {
            return DeserializeInternal<object>(stream);
        }
        catch (ThreadAbortException)
        {
            /*обеспечение требования runtime .net*/
        }

        return null;
    }

    /// <summary>
    /// Every object in the graph must be binary-serializable. Fields marked NonSerialized, such as
    /// the referenced data in RawFrame, come back as their defaults in the copy.
    /// </summary>
    public static T GetDeepCopy<T>(T obj)
    {
        T result;
        using (var stream = new MemoryStream())
        {
            // Writing leaves Position at the end, so it is reset to 0 before reading back. Without
            // that, the formatter would start at end of stream.
            SerializeInternal(stream, obj);

            stream.Position = 0;
            result = DeserializeInternal<T>(stream);
        }
        return result;
    }

    private static byte[] SerializeInternal(object obj)
    {
        using (var stream = new MemoryStream())
        {
            SerializeInternal(stream, obj);
            // ToArray returns just the bytes written, not the stream's whole internal buffer.
            return stream.ToArray();
        }
    }


    private static void SerializeInternal(Stream stream, object obj, SerializationBinder sb = null)
    {
        var formatter = new BinaryFormatter();
        // A null binder leaves the formatter's default type resolution in place.
        formatter.Binder = sb;
        formatter.Serialize(stream, obj);
    }

    private static T DeserializeInternal<T>(byte[] bytes, SerializationBinder sb = null)
    {
        // The stream wraps the caller's array without copying it.
        using (var stream = new MemoryStream(bytes))
        {
            return DeserializeInternal<T>(stream, sb);
        }
    }

    private static T DeserializeInternal<T>(Stream stream, SerializationBinder sb = null)
    {
        object obj;
        var formatter = new BinaryFormatter();
        formatter.Binder = sb;
        // Reads one object graph, starting at the stream's current position.
        obj = formatter.Deserialize(stream);
        // A result of the wrong type throws InvalidCastException here.
        return (T)obj;
    }

    #endregion Deserialization API
}
