/*
 * Marker attribute with no members, allowed once per class and not inherited by subclasses.
 */
namespace LongTermArchiveService.Archive;

[AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = false)] 
public class KostilBigFileTestIgnoreAttribute: Attribute
{

}
