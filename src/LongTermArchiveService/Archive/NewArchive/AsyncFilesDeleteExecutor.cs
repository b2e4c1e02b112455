using LongTermArchiveService.Archive.Util;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Executor to remove files asynchronously.
    /// There is one thread to execute the tasks.
    /// The task queue is suplemented with a variable number of elements when items added.
    /// </summary>
    internal class AsyncFilesDeleteExecutor : AsyncExecutor
    {
        /// <summary>
        /// One worker thread with a queue size of 128, so deletions run one after another in the
        /// order queued.
        /// </summary>
        public AsyncFilesDeleteExecutor(string name) 
            : base(name,1, 128)
        {
            
        }
    }
}
