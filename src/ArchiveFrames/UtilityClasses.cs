/*
 * Provides a timestamped wrapper for referenceable values, a logger that forwards to the static
 * Serilog Log with a name prefix, and an abstract item pool. The pool leaves storage to subclasses
 * through its abstract members and handles locking on SyncRoot, usage counters, and a manual-reset
 * event that Release sets and the Take methods reset once nothing is left. Release hands the item
 * to CanAccept, may post a callback to a SynchronizationContext, and calls TryExpand when the
 * available count passes MaxCount, raising exhaustion flags. Close marks the pool disposed, after
 * which Take and Release return at once.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ArchiveFrames
{
    /// <summary>
    /// Copies keep the original CreatedAt and hold a referenced copy of Inner, so the timestamp
    /// records the first wrapping, not the copy.
    /// </summary>
    public class TimedReference<T> : IReferenceable, IDisposable where T : IReferenceable
    {
        public readonly DateTime CreatedAt;
        public readonly T Inner;

        public TimedReference(DateTime createdAt, T inner)
        {
            this.Inner = inner;
            this.CreatedAt = createdAt;
        }

        /// <summary>
        /// Disposes the wrapped value itself, so each copy releases only the inner copy it holds.
        /// </summary>
        public void Dispose()
        {
            T inner = this.Inner;
            inner.Dispose();
        }
        public IReferenceable CreateReferencedCopy()
        {
            DateTime createdAt = this.CreatedAt;
            T inner = this.Inner;
            return new TimedReference<T>(createdAt, (T)inner.CreateReferencedCopy());
        }
    }
    
    /// <summary>
    /// All three error methods write the same Error entry; the name and message become named
    /// properties of the structured Serilog event.
    /// </summary>
    public class LoggerAdapter : ArchiveLogger
    {
        private readonly string _loggerName;
        public LoggerAdapter(
            string loggerName)
        {
            this._loggerName = loggerName;
        }

        public void LogDebug(
            string message)
        {
            Log.Debug("{_loggerName}: message: {message}", _loggerName, message);
        }

        public void LogError(
            string message)
        {
            Log.Error("{_loggerName}: message: {message}", _loggerName, message);
        }

        public void LogErrorWithException(
            Exception e,
            string message)
        {
            Log.Error(e, "{_loggerName}: message: {message}", _loggerName, message);
        }

        public void LogInformation(
            string message)
        {
            Log.Information("{_loggerName}: message: {message}", _loggerName, message);
        }

        public void ReportException(
            Exception e,
            string message)
        {
            Log.Error(e, "{_loggerName}: message: {message}", _loggerName, message);
        }
    }
    
    public abstract class ResourcePool<T> : PoolBase<T>, IPool<T>
    {
        /// <summary>
        /// Static fields of a generic class exist once per T, so pools of different item types keep
        /// separate name registries and epochs. PoolNames maps a name to whether a pool with that
        /// name has reached exhaustion.
        /// </summary>
        public static Dictionary<string, bool> PoolNames = new Dictionary<string, bool>();
        /// <summary>
        /// The generations start at 1 while each pool's seen generation starts at 0, so a tracking
        /// pool can count once before any reset.
        /// </summary>
        private static int _creationGeneration = 1;
        private static int _disposalGeneration = 1;
        public static int CreationEpoch;
        public static int DisposalEpoch;

        protected int MaxCount;
        protected int MinCount;
        protected readonly bool DisposeItems;

        private SynchronizationContext _synchronizationContext;
        private SendOrPostCallback _callback;
        private bool _postOnlyWhenFirst;
        private bool _postOnce;
        private bool _passItem;
        private volatile bool _disposed;
        private string _poolName;
        private bool _exhausted;
        private int _releasedCount;
        private int _acquiredCount;
        private int _reclaimedCount;
        private bool _trackingCreations;
        private int _seenCreationGeneration;
        private bool _trackingDisposals;
        private int _seenDisposalGeneration;

        protected object SyncRoot = new object();
        private readonly ManualResetEvent _itemAvailable = new ManualResetEvent(false);
        protected abstract void TrimPool();
        protected abstract bool TryExpand();
        protected abstract bool CanAccept(T item);
        protected abstract int GetAvailableCount();
        protected abstract T TakeItem();
        protected abstract void DestroyItems();
        public int GetMaxCount()
        {
            return this.MaxCount;
        }
        /// <summary>
        /// Lowering MaxCount below the current available count calls TryExpand under the lock, the
        /// same step Release takes when it finds too many items.
        /// </summary>
        public void SetMaxCount(int maxCount)
        {
            lock (this.SyncRoot)
            {
                this.MaxCount = maxCount;
                if (this.GetAvailableCount() > this.MaxCount)
                {
                    this.TryExpand();
                }
            }
        }
        public bool IsBelowMinimum()
        {
            return this.GetAvailableCount() < this.MinCount;
        }

        public string GetPoolName()
        {
            return this._poolName;
        }

        /// <summary>
        /// A new name is registered with false; an existing entry keeps its flag, and a null name
        /// is not registered.
        /// </summary>
        public void SetPoolName(string poolName)
        {
            this._poolName = poolName;

            if (this._poolName != null)
            {
                lock (ResourcePool<T>.PoolNames)
                {
                    if (!ResourcePool<T>.PoolNames.ContainsKey(this._poolName))
                    {
                        ResourcePool<T>.PoolNames.Add(this._poolName, false);
                    }
                }
            }
        }
        public bool IsExhausted()
        {
            return this._exhausted;
        }
        /// <summary>
        /// Clears only this pool's flag; the PoolNames entry stays true.
        /// </summary>
        public void ResetExhausted()
        {
            this._exhausted = false;
        }
        public int GetReleasedCount()
        {
            lock (this.SyncRoot)
            {
                return this._releasedCount;
            }
        }
        public int GetAcquiredCount()
        {
            lock (this.SyncRoot)
            {
                return this._acquiredCount;
            }
        }
        public int GetReclaimedCount()
        {
            lock (this.SyncRoot)
            {
                return this._reclaimedCount;
            }
        }
        public void ResetCounters()
        {
            lock (this.SyncRoot)
            {
                this._releasedCount = 0;
                this._acquiredCount = 0;
                this._reclaimedCount = 0;
            }
        }
        protected ResourcePool(
            int maxCount, bool disposeItems, bool recreateForReuse = false) : this(
                maxCount, 
                null, 
                disposeItems, 
                recreateForReuse)
        {
        }
        /// <summary>
        /// Passing int.MaxValue as the minimum makes the default IsReturnable true for any
        /// available count below int.MaxValue.
        /// </summary>
        protected ResourcePool(int maxCount, string poolName, bool disposeItems, bool recreateForReuse = false) : this(
                maxCount,
                int.MaxValue,
                poolName,
                disposeItems,
                recreateForReuse)
        {
        }
        /// <summary>
        /// DisposeItems is stored for subclasses; the base class does not read it.
        /// </summary>
        protected ResourcePool(int maxCount, int minCount, string poolName, bool disposeItems, bool recreateForReuse = false)
        {
            this.MaxCount = maxCount;
            this.MinCount = minCount;

            this.SetPoolName(poolName);

            this.DisposeItems = disposeItems;
        }
        public void ReclaimAll()
        {
            if (!this._disposed)
            {
                lock (this.SyncRoot)
                {
                    this.TrimPool();
                }
            }
        }
        public bool IsTrackingCreations()
        {
            return this._trackingCreations;
        }
        public void SetTrackingCreations(bool trackingCreations)
        {
            this._trackingCreations = trackingCreations;
        }
        /// <summary>
        /// Zeroes the shared epoch and advances the generation, so each tracking pool may raise the
        /// epoch once more on its next exhaustion. Example: at generation 1 a pool that has seen 1
        /// no longer counts; after this call the generation is 2 and that pool's next exhaustion
        /// raises the epoch to 1.
        /// </summary>
        public static void ResetCreationEpoch()
        {
            ResourcePool<T>.CreationEpoch = 0;
            Interlocked.Increment(ref ResourcePool<T>._creationGeneration);
        }
        public bool IsTrackingDisposals()
        {
            return this._trackingDisposals;
        }
        public void SetTrackingDisposals(bool trackingDisposals)
        {
            this._trackingDisposals = trackingDisposals;
        }
        public static void ResetDisposalEpoch()
        {
            ResourcePool<T>.DisposalEpoch = 0;
            Interlocked.Increment(ref ResourcePool<T>._disposalGeneration);
        }
        /// <summary>
        /// Runs under SyncRoot. A disposed pool, or a false CanAccept, returns without counting,
        /// posting or calling OnReleased; an item that IsReturnable rejects skips all pool work but
        /// still reaches OnReleased.
        /// </summary>
        public void Release(T item)
        {
            bool exhausted = false;
            lock (this.SyncRoot)
            {
                if (this._disposed)
                {
                    return;
                }

                if (this.IsReturnable(item))
                {
                    if (!this.CanAccept(item))
                    {
                        return;
                    }

                    ++this._releasedCount;
                    // With postOnlyWhenFirst set, the callback is posted only when the accepted
                    // release leaves exactly one item available; otherwise every accepted release
                    // posts. postOnce clears the context and callback after the first post.
                    if (!this._postOnlyWhenFirst || this.GetAvailableCount() == 1)
                    {
                        if (this._synchronizationContext != null && this._callback != null)
                        {
                            object state = this._passItem ? (object)item : null;
                            this._synchronizationContext.Post(this._callback, state);
                            if (this._postOnce)
                            {
                                this._synchronizationContext = null;
                                this._callback = null;
                                this._postOnce = false;
                            }
                        }
                    }
                    // The reclaimed count grows by however far TryExpand lowers the available
                    // count. Example: 12 available with MaxCount 10, and 10 after the call, adds
                    // 2; the exhaustion flags are raised only when TryExpand returns true.
                    if (this.GetAvailableCount() > this.MaxCount)
                    {
                        int oldCount = this.GetAvailableCount();
                        if (this.TryExpand())
                        {
                            this._exhausted = true;
                            exhausted = true;
                            if (this._poolName != null)
                            {
                                lock (PoolNames)
                                {
                                    PoolNames[this._poolName] = true;
                                }
                            }
                        }

                        this._reclaimedCount += oldCount - this.GetAvailableCount();
                    }

                    // Wakes threads waiting on the handle handed out by Take, TakeMulti or
                    // GetAvailableHandle.
                    this._itemAvailable.Set();
                }
            }

            // The epochs are updated outside the lock with Interlocked, and each pool raises each
            // epoch at most once per generation, so repeated exhaustion of one pool counts once
            // until the matching reset.
            if (exhausted)
            {
                if (this._trackingCreations && this._seenCreationGeneration < ResourcePool<T>._creationGeneration)
                {
                    Interlocked.Increment(ref ResourcePool<T>.CreationEpoch);
                    this._seenCreationGeneration = ResourcePool<T>._creationGeneration;
                }
                if (this._trackingDisposals && this._seenDisposalGeneration < ResourcePool<T>._disposalGeneration)
                {
                    Interlocked.Increment(ref ResourcePool<T>.DisposalEpoch);
                    this._seenDisposalGeneration = ResourcePool<T>._disposalGeneration;
                }
            }

            this.OnReleased();
        }
        protected virtual void OnReleased()
        {
        }
        /// <summary>
        /// By default an item is accepted only while the available count is below MinCount.
        /// </summary>
        protected virtual bool IsReturnable(T item)
        {
            return this.IsBelowMinimum();
        }
        public bool IsDisposed()
        {
            return this._disposed;
        }
        public T Take()
        {
            return this.Take(0);
        }

        /// <summary>
        /// A timeout of 0 checks the event once without blocking; even after a signal, the second
        /// attempt can return default(T) if another thread took the item first.
        /// </summary>
        public T Take(int timeoutMilliseconds)
        {
            WaitHandle waiter;
            T retVal = this.Take(out waiter);
            if (waiter != null)
            {
                if (waiter.WaitOne(timeoutMilliseconds))
                {
                    retVal = this.Take(out waiter);
                }
            }

            return retVal;
        }
        /// <summary>
        /// Returns default(T) with a null handle when disposed, or default(T) with the availability
        /// event when empty. The event is reset whenever the pool is left empty, so waiters block
        /// until the next Release.
        /// </summary>
        public T Take(out WaitHandle handle)
        {
            var retVal = default(T);
            handle = null;

            lock (this.SyncRoot)
            {
                if (this._disposed)
                {
                    return retVal;
                }

                if (this.GetAvailableCount() > 0)
                {
                    retVal = this.TakeItem();
                    ++this._acquiredCount;
                }
                else
                {
                    handle = this._itemAvailable;
                }

                if (this.GetAvailableCount() == 0)
                {
                    this._itemAvailable.Reset();
                }
            }
            return retVal;
        }
        public List<T> TakeMulti()
        {
            return this.TakeMulti(0);
        }
        public List<T> TakeMulti(int timeoutMilliseconds)
        {
            WaitHandle waiter;
            List<T> retVal = this.TakeMulti(out waiter);
            if (waiter != null)
            {
                if (waiter.WaitOne(timeoutMilliseconds))
                {
                    retVal = this.TakeMulti(out waiter);
                }
            }

            return retVal;
        }
        /// <summary>
        /// Drains every available item into one list; the result is null, not an empty list, when
        /// the pool is empty or disposed, and the handle is set only in the empty case.
        /// </summary>
        public List<T> TakeMulti(out WaitHandle handle)
        {
            List<T> retVal = null;
            handle = null;

            lock (this.SyncRoot)
            {
                if (this._disposed)
                {
                    return retVal;
                }

                if (this.GetAvailableCount() > 0)
                {
                    retVal = new List<T>();
                }
                else
                {
                    handle = this._itemAvailable;
                }

                while (this.GetAvailableCount() > 0)
                {
                    retVal.Add(this.TakeItem());
                    ++this._acquiredCount;
                }

                if (this.GetAvailableCount() == 0)
                {
                    this._itemAvailable.Reset();
                }
            }
            return retVal;
        }
        public WaitHandle GetAvailableHandle()
        {
            return this._itemAvailable;
        }
        /// <summary>
        /// Leaves the postOnce and passItem settings as they were; ConfigurePosting sets all five.
        /// </summary>
        public void SetSynchronizationContext(SynchronizationContext synchronizationContext, SendOrPostCallback callbackHandle, bool postOnlyWhenFirst)
        {
            lock (this.SyncRoot)
            {
                this._synchronizationContext = synchronizationContext;
                this._callback = callbackHandle;
                this._postOnlyWhenFirst = postOnlyWhenFirst;
            }
        }
        public void ConfigurePosting(SynchronizationContext synchronizationContext, SendOrPostCallback callbackHandle, bool postOnlyWhenFirst, bool postOnce, bool passItem)
        {
            lock (this.SyncRoot)
            {
                this._synchronizationContext = synchronizationContext;
                this._callback = callbackHandle;
                this._postOnlyWhenFirst = postOnlyWhenFirst;
                this._postOnce = postOnce;
                this._passItem = passItem;
            }
        }
        public bool HasAvailable()
        {
            lock (this.SyncRoot)
            {
                return this.GetAvailableCount() > 0;
            }
        }
        /// <summary>
        /// Reports 0 after Close without taking the lock.
        /// </summary>
        public int GetCount()
        {
            if (this._disposed)
            {
                return 0;
            }

            lock (this.SyncRoot)
            {
                return this.GetAvailableCount();
            }
        }
        public int GetCapacity()
        {
            return this.MaxCount;
        }

        /// <summary>
        /// More than half of MaxCount must be available; with MaxCount 10 that means at least 6.
        /// </summary>
        public bool IsMostlyAvailable()
        {
            return this.GetCount() > 0.5 * this.MaxCount;
        }
        /// <summary>
        /// After this call the event is closed, so waiting on a handle obtained earlier throws
        /// ObjectDisposedException; an exception from DestroyItems is passed to
        /// ErrorLogger.SaveExceptionNew and not rethrown.
        /// </summary>
        public void Close()
        {
            lock (this.SyncRoot)
            {
                this._disposed = true;
                this._callback = null;
                this._itemAvailable.Close();

                try
                {
                    this.DestroyItems();
                }
                catch (Exception exc)
                {
                    ErrorLogger.SaveExceptionNew(exc, "");
                }
            }
        }
    }
}
