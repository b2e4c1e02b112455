/*
 * Treats a type as simple when it is any value type (which includes enums and nullable types) or
 * one of the listed types, where string is the only reference type in the list.
 */
using System;
using System.Linq;

namespace LongTermArchiveService.Archive.Util;

public static class TypeExtensions
{
    public static bool IsSimpleType(this Type type)
    {
        var unboxedTypes = new[]
        {
            typeof(string),
            typeof(decimal),
            typeof(DateTime),
            typeof(DateTimeOffset),
            typeof(TimeSpan),
            typeof(Guid)
        };
        return type.IsValueType || type.IsPrimitive || unboxedTypes.Contains(type) ||
               Convert.GetTypeCode(type) != TypeCode.Object;
    }
}
