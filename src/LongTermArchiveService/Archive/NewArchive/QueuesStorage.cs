/*
 * Holds one concurrent chunk queue per media description, created on first request, and limits how
 * many reads can run at once. ConcurentReadLimiter hands out ReadToken objects; each token takes a
 * semaphore slot when it is built and gives it back when it is disposed. When limiting is
 * disabled, no semaphore exists and tokens do nothing.
 */
using System.Collections.Concurrent;
using System.Linq;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class QueuesStorage : IQueuesStorage
    {
        private readonly ConcurrentDictionary<MediaDescription, ConcurrentQueue<MediaChunk>> _queues =
            new ConcurrentDictionary<MediaDescription, ConcurrentQueue<MediaChunk>>();

        public int GetQueuesCountSum()
        {
            // Other threads may be filling or draining the queues while this sum is taken, so it
            // is a momentary figure rather than an exact total.
            var summaryCount = _queues.Sum(slimQueue => slimQueue.Value.Count);

            return summaryCount;
        }

        public ChunksQueue GetQueue(MediaDescription mediaDescription)
        {
            // Each call wraps the same stored queue in a new ChunksQueue, so chunks added through
            // any wrapper land in the one queue for that description.
            return new ChunksQueue(
                _queues.GetOrAdd(mediaDescription, CreateEmptyQueue), mediaDescription);
        }

        private ConcurrentQueue<MediaChunk> CreateEmptyQueue(MediaDescription mediaDescription)
        {
            return new ConcurrentQueue<MediaChunk>();
        }

        public bool ContainsKey(MediaDescription mediaDescription)
        {
            return _queues.ContainsKey(mediaDescription);
        }
    }

    internal class ConcurentReadLimiter : IConcurentReadLimiter
    {
        private readonly SemaphoreOptions _options;

        private readonly System.Threading.Semaphore _semaphore;

        public ConcurentReadLimiter(SemaphoreOptions options)
        {
            _options = options;
            if (_options.Enable)
            {
                // Starts with every slot free, so up to MaxReadCount tokens can hold a slot at the
                // same time.
                _semaphore = new System.Threading.Semaphore(options.MaxReadCount, options.MaxReadCount);
            }
        }

        public ReadToken Take()
        {
            return new ReadToken(_semaphore, _options);
        }

        public ReadToken Take(int timeoutMs)
        {
            return new ReadToken(_semaphore, _options, timeoutMs);
        }
    }

    internal class ReadToken : System.IDisposable
    {
        private readonly System.Threading.Semaphore _semaphore;

        private readonly bool _wasSuccessOccupy;

        private readonly SemaphoreOptions _semaphoreOptions;

        internal ReadToken(System.Threading.Semaphore semaphore, SemaphoreOptions semaphoreOptions, int timeout)
        {
            _semaphoreOptions = semaphoreOptions;
            _semaphore = semaphore;

            if (semaphoreOptions.Enable)
            {
                // Waits up to the timeout for a free slot. If none becomes free, it throws instead
                // of returning a token, so any token that exists holds a slot whenever limiting is
                // on.
                _wasSuccessOccupy = _semaphore.WaitOne(timeout);
                if (!_wasSuccessOccupy)
                {
                    throw new System.TimeoutException("Long expectation in semaphore.");
                }
            }
        }

        internal ReadToken(System.Threading.Semaphore semaphore, SemaphoreOptions semaphoreOptions)
            : this(semaphore, semaphoreOptions, semaphoreOptions.TimeOutMs)
        {
        }

        public void Dispose()
        {
            // A slot is given back only if this token actually took one.
            if (_semaphoreOptions.Enable && _wasSuccessOccupy)
            {
                _semaphore.Release();
            }
        }
    }
}
