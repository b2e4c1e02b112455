/*
 * Holds a static current-worker slot and a settable thread reference; Notify ignores its event,
 * and CreateSession returns a new ArchiveSession whatever arguments it gets.
 */
using System.Threading;

namespace ArchiveFrames
{
    public class ArchiveWorker
    {
        public static ArchiveWorker CurrentWorker;

        private Thread _workerThread;

        public Thread GetWorkerThread()
        {
            return this._workerThread;
        }

        public void SetWorkerThread(Thread thread)
        {
            this._workerThread = thread;
        }

        public static void Notify(ArchiveEvent archiveEvent)
        {
        }

        public ArchiveSession CreateSession(ArchiveContext context, SessionOptions options, ArchiveEvent archiveEvent)
        {
            return new ArchiveSession();
        }
    }
}
