/*
 * The states an operation can be in: Pending, Aborted, Completed or Executing.
 */
namespace System.Windows.Threading
{
    public enum DispatcherOperationStatus
    {
        Pending = 0,
        Aborted = 1,
        Completed = 2,
        Executing = 3
    }
}
