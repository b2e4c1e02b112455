/*
 * Delegate taking one object argument and returning an object.
 */
namespace System.Windows.Threading
{
    public delegate object DispatcherOperationCallback(object arg);
}
