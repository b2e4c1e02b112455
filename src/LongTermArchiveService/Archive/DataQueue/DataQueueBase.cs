/*
 * A bounded, thread-safe producer/consumer queue whose storage comes from subclasses through the
 * underscore-prefixed hooks, called while holding SyncObj. Enqueue passes data through
 * _FilterAllows, stores it, optionally posts a notification to a SynchronizationContext, lets
 * _Shrink trim when MaxItemsSize is exceeded and then signals a manual-reset event. The Dequeue
 * and DequeueAll variants take items and, when the queue is empty, hand back that event so a
 * caller can wait and retry. Overflow raises a per-queue flag, a per-group flag in a static
 * dictionary and, for marked queues, static counters that count each queue once per reset session.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LongTermArchiveService.Archive.DataQueue
{
    public abstract class DataQueueBase<T> : IQueueWriter<T>, IQueueReader<T>
    {
        #region Protected objects

        protected int MaxItemsSize;
        protected int DenyToEnqueueSize;
        protected readonly bool NeedFullDecode;
        /// <summary>
        /// Guards the hooks, the counters and the notification settings; subclasses lock it too.
        /// </summary>
        protected object SyncObj = new object();
        private SynchronizationContext _notifyContext;
        private SendOrPostCallback _notifyHandler;
        private bool _notifyOnlyWhenEmpty;
        private bool _notifyOnlyOnce;
        private bool _notifyWithData;

        /// <summary>
        /// Set by each accepted Enqueue and reset when a dequeue leaves the queue empty, so waiting
        /// on it blocks only while there is nothing to take.
        /// </summary>
        private readonly ManualResetEvent _wh = new ManualResetEvent(false);

        /// <summary>
        /// Shared across all queues and keyed by group name. A flag becomes true once any queue in
        /// that group has dropped items after an enqueue, and writes are made under a lock on the
        /// dictionary itself.
        /// </summary>
        public static Dictionary<string, bool> GroupOverloadFlags = new Dictionary<string, bool>();

        /// <summary>
        /// Subclass hooks; the base calls them while holding SyncObj, except that the CanEnqueue
        /// getter reads _Count without the lock.
        /// </summary>
        protected abstract void _Clear();
        protected abstract bool _Shrink();
        protected abstract bool _TryEnqueue(T data);
        protected abstract int _Count { get; }
        protected abstract T _Dequeue();
        protected abstract void _Dispose();

        #endregion Protected objects

        private volatile bool _isDisposed;
        /// <summary>
        /// Lowering the limit trims at once, but unlike Enqueue this trim does not raise Overload
        /// or add to ShrinkedCnt.
        /// </summary>
        public int MaxSize { get { return MaxItemsSize; } set { lock (SyncObj) { MaxItemsSize = value; if (_Count > MaxItemsSize) _Shrink(); } } }
        /// <summary>
        /// Default filter: with DenyToEnqueueSize 100, new data is refused once 100 items are held,
        /// while the default int.MaxValue never refuses.
        /// </summary>
        public bool CanEnqueue { get { return _Count < DenyToEnqueueSize; } }

        private string _groupName;

        public string GroupName
        {
            get { return _groupName; }
            // Registers the group with a false flag the first time its name is seen; an existing
            // flag keeps its value.
            set
            {
                _groupName = value;
                if (_groupName != null)
                    lock (GroupOverloadFlags)
                        if (!GroupOverloadFlags.ContainsKey(_groupName))
                            GroupOverloadFlags.Add(_groupName, false);
            }
        }

        /// <summary>
        /// Set by an Enqueue whose shrink dropped items, and cleared only by ClearOverloadFlag.
        /// </summary>
        private bool _overload;
        public bool Overload { get { return _overload; } }
        public void ClearOverloadFlag() { _overload = false; }

        private int _enqueuedCnt;
        public int EnqueuedCnt { get { lock (SyncObj) return _enqueuedCnt; } }

        private int _dequeuedCnt;
        public int DequeuedCnt { get { lock (SyncObj) return _dequeuedCnt; } }

        private int _shrinkedCnt;
        public int ShrinkedCnt { get { lock (SyncObj) return _shrinkedCnt; } }

        private bool _isClientServerQueue;
        public static int ClientServerOverloadCounter;
        /// <summary>
        /// The static counter counts overloaded queues at most once per queue per session. A queue
        /// increments it only while its stored session is older than the current one: in session 1
        /// its first overload moves its stored value from 0 to 1, and later overloads are ignored
        /// until ClearClientServerOverloadCounter bumps the session to 2.
        /// </summary>
        private static int clientServerOverloadCounterSession = 1;
        private int clientServerOverloadCounterIncrementedSession;

        private bool _isAnalyserQueue;
        public static int AnalyserOverloadCounter;
        /// <summary>
        /// Same once-per-session scheme as the client-server counter.
        /// </summary>
        private static int analyserOverloadCounterSession = 1;
        private int analyserOverloadCounterIncrementedSession;

        public void ClearCounters()
        {
            lock (SyncObj)
            {
                _enqueuedCnt = 0;
                _dequeuedCnt = 0;
                _shrinkedCnt = 0;
            }
        }

        protected DataQueueBase(int maxItemsSize, bool needFullDecode, bool isVisualizatorQueue = false) //просто будем игнорить. так как там будет обертка в виде очереди визуализатора, ее на клиенте не нужно декодировать
            : this(maxItemsSize, null, needFullDecode, isVisualizatorQueue) { }

        protected DataQueueBase(int maxItemsSize, string groupName, bool needFullDecode, bool isVisualizatorQueue = false) //просто будем игнорить. так как там будет обертка в виде очереди визуализатора, ее на клиенте не нужно декодировать
            : this(maxItemsSize, int.MaxValue, groupName, needFullDecode, isVisualizatorQueue) { }

        protected DataQueueBase(int maxItemsSize, int denyToEnqueueSize, string groupName, bool needFullDecode, bool isVisualizatorQueue = false) //просто будем игнорить. так как там будет обертка в виде очереди визуализатора, ее на клиенте не нужно декодировать
        {
            MaxItemsSize = maxItemsSize;
            DenyToEnqueueSize = denyToEnqueueSize;
            GroupName = groupName;
            NeedFullDecode = needFullDecode;
        }

        public void Clear()
        {
            if (_isDisposed) return;
            lock (SyncObj)
                _Clear();
        }

        public bool IsClientServerQueue { get { return _isClientServerQueue; } set { _isClientServerQueue = value; } }

        /// <summary>
        /// Zeroing the counter and bumping the session lets every client-server queue count once
        /// again.
        /// </summary>
        public static void ClearClientServerOverloadCounter()
        {
            ClientServerOverloadCounter = 0;
            Interlocked.Increment(ref clientServerOverloadCounterSession);
        }

        public bool IsAnalyserQueue { get { return _isAnalyserQueue; } set { _isAnalyserQueue = value; } }
        public static void ClearAnalyserOverloadCounter()
        {
            AnalyserOverloadCounter = 0;
            Interlocked.Increment(ref analyserOverloadCounterSession);
        }

        /// <summary>
        /// Returns early without calling AfterEnqueue if the queue is disposed or _TryEnqueue
        /// refuses. Data rejected by the filter is dropped, and AfterEnqueue still runs.
        /// </summary>
        public void Enqueue(T data)
        {
            var overload = false;
            lock (SyncObj)
            {
                if (_isDisposed) return;
                if (_FilterAllows(data))
                {
                    if (!_TryEnqueue(data)) return;
                    _enqueuedCnt++;
                    if (!_notifyOnlyWhenEmpty || _Count == 1) //предыдущая очередь была пустой
                    {
                        // Post is asynchronous, so the handler runs on the context later. With
                        // onlyOnce the registration is cleared after the first post, and later
                        // enqueues notify nobody until SetNotifyData is called again.
                        if (_notifyContext != null && _notifyHandler != null)
                        {
                            var d = _notifyWithData ? data : (object)null;
                            _notifyContext.Post(_notifyHandler, d);
                            if (_notifyOnlyOnce)
                            {
                                _notifyContext = null;
                                _notifyHandler = null;
                                _notifyOnlyOnce = false;
                            }
                        }
                    }
                    // Trimming comes after adding: with a limit of 10 and 11 items, _Shrink
                    // removes one and ShrinkedCnt grows by 1.
                    if (_Count > MaxItemsSize)
                    {
                        var oldCount = _Count;
                        if (_Shrink())
                        {
                            _overload = true;
                            overload = true;
                            if (_groupName != null)
                                lock (GroupOverloadFlags)
                                    GroupOverloadFlags[_groupName] = true;
                        }
                        _shrinkedCnt += (oldCount - _Count);
                    }
                    // Consumers are signalled even when items were dropped.
                    _wh.Set();
                }
            }

            // The global counters are updated after SyncObj is released; Interlocked keeps each
            // shared increment atomic.
            if (overload)
            {
                if (_isClientServerQueue && clientServerOverloadCounterIncrementedSession < clientServerOverloadCounterSession)
                {
                    Interlocked.Increment(ref ClientServerOverloadCounter);
                    clientServerOverloadCounterIncrementedSession = clientServerOverloadCounterSession;
                }

                if (_isAnalyserQueue && analyserOverloadCounterIncrementedSession < analyserOverloadCounterSession)
                {
                    Interlocked.Increment(ref AnalyserOverloadCounter);
                    analyserOverloadCounterIncrementedSession = analyserOverloadCounterSession;
                }
            }

            AfterEnqueue();
        }

        protected virtual void AfterEnqueue() { }

        protected virtual bool _FilterAllows(T data)
        {
            return CanEnqueue;
        }

        public bool IsDisposed { get { return _isDisposed; } }

        /// <summary>
        /// With a zero timeout the wait only tests the event, so an empty queue yields default(T)
        /// almost at once.
        /// </summary>
        public T Dequeue()
        {
            return Dequeue(0);
        }

        /// <summary>
        /// Tries once and, if the queue is empty, waits up to the timeout for an Enqueue to set the
        /// event, then tries once more. Another consumer may take the item first, so default(T) can
        /// still come back.
        /// </summary>
        public T Dequeue(int millisecondTimeout)
        {
            WaitHandle wh;
            var data = Dequeue(out wh);
            if (wh != null)
                if (wh.WaitOne(millisecondTimeout))
                    data = Dequeue(out wh);
            return data;
        }

        /// <summary>
        /// When empty, returns default(T) and hands out the event; when disposed, returns
        /// default(T) with a null handle. The event is reset whenever the queue ends up empty, so a
        /// later wait blocks until the next Enqueue.
        /// </summary>
        public T Dequeue(out WaitHandle waitHandle)
        {
            var o = default(T);
            waitHandle = null;
            lock (SyncObj)
            {
                if (_isDisposed) return o;
                if (_Count > 0)
                {
                    o = _Dequeue();
                    _dequeuedCnt++;
                }
                else
                    waitHandle = _wh;

                if (_Count == 0)
                    _wh.Reset();
            }
            return o;
        }

        public List<T> DequeueAll()
        {
            return DequeueAll(0);
        }

        public List<T> DequeueAll(int millisecondTimeout)
        {
            WaitHandle wh;
            var data = DequeueAll(out wh);
            if (wh != null)
                if (wh.WaitOne(millisecondTimeout))
                    data = DequeueAll(out wh);
            return data;
        }

        /// <summary>
        /// Returns null rather than an empty list when there is nothing to take or the queue is
        /// disposed.
        /// </summary>
        public List<T> DequeueAll(out WaitHandle waitHandle)
        {
            List<T> list = null;
            waitHandle = null;
            lock (SyncObj)
            {
                if (_isDisposed) return list;
                if (_Count > 0)
                    list = new List<T>();
                else
                    waitHandle = _wh;

                while (_Count > 0)
                {
                    list.Add(_Dequeue());
                    _dequeuedCnt++;
                }

                if (_Count == 0)
                    _wh.Reset();
            }

            return list;
        }

        public WaitHandle GetWaitHandle()
        {
            return  _wh;
        }

        /// <summary>
        /// Leaves the onlyOnce and withData settings as they were; a null context or handler turns
        /// notification off.
        /// </summary>
        public void SetNotifyData(SynchronizationContext context, SendOrPostCallback handler, bool onlyWhenEmpty)
        {
            lock (SyncObj)
            {
                _notifyContext = context;
                _notifyHandler = handler;
                _notifyOnlyWhenEmpty = onlyWhenEmpty;
            }
        }

        public void SetNotifyData(SynchronizationContext context, SendOrPostCallback handler, bool onlyWhenEmpty, bool onlyOnce, bool withData)
        {
            lock (SyncObj)
            {
                _notifyContext = context;
                _notifyHandler = handler;
                _notifyOnlyWhenEmpty = onlyWhenEmpty;
                _notifyOnlyOnce = onlyOnce;
                _notifyWithData = withData;
            }
        }


        public bool HasData { get { lock (SyncObj) { return _Count > 0; } } }

        public int Count
        {
            get
            {
                if (_isDisposed) return 0;
                lock (SyncObj)
                {
                    return _Count;
                }
            }
        }

        public int Capacity { get { return MaxItemsSize; } }

        /// <summary>
        /// With MaxItemsSize 10 this becomes true at 6 items.
        /// </summary>
        public bool IsFilledMoreThanHalf { get { return Count>0.5*MaxItemsSize; } }

     
        /// <summary>
        /// Marks the queue disposed before closing the event and letting the subclass release its
        /// items, so later Enqueue, Dequeue and Clear calls return early. Exceptions from _Dispose
        /// are logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            lock (SyncObj)
            {
                _isDisposed = true;
                _notifyHandler = null;
                _wh.Close();
                try
                {
                    _Dispose();
                }
                catch (Exception e)
                {
                    CynobexLogMgr.LogException(e, "");
                }
            }
        }
    }
}
