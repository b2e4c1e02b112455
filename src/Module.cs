/// <summary>
/// Declares an internal class whose only static method has an empty body.
/// </summary>
internal class Module
{
    internal static void Placeholder()
    {
    }
}
