/*
 * A concrete DataQueueBase backed by a FIFO Queue<T>, supplying the storage hooks the base class
 * calls under its lock. Items implementing IReferencedData are disposed whenever they are dropped
 * without being dequeued: on clear, on shrink and on dispose.
 */
using System;
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.DataQueue
{
	public class DataQueue<T> : DataQueueBase<T>
	{
		protected Queue<T> Items;

		public DataQueue(int maxItemsSize, bool needFullDecode = false, bool isVisualizatorQueue = false)
			: this(maxItemsSize, null, needFullDecode, isVisualizatorQueue)
		{
		}

		public DataQueue(int maxItemsSize, string groupName, bool needFullDecode = false, bool isVisualizatorQueue = false)
			: this(maxItemsSize, int.MaxValue, groupName, needFullDecode, isVisualizatorQueue)
		{
		}

		public DataQueue(int maxItemsSize, int denyToEnqueueSize, string groupName, bool needFullDecode = false, bool isVisualizatorQueue = false)
			: base(maxItemsSize, denyToEnqueueSize, groupName, needFullDecode, isVisualizatorQueue)
		{
			Items = new Queue<T>(maxItemsSize * 2);
		}

		protected override void _Clear()
		{
			foreach (T item in Items)
				if (item is IReferencedData)
					((IReferencedData)item).Dispose();
			Items.Clear();
		}

		/// <summary>
		/// Drops the oldest items until the count is back at MaxItemsSize; for example, 12 items
		/// with a limit of 10 drops the first two. It reports whether anything was dropped, which
		/// the base uses to raise the overload flags.
		/// </summary>
		protected override bool _Shrink()
		{
			bool isShrinking = false;
			while (Items.Count > MaxItemsSize)
			{
				if (Items.Dequeue() is IReferencedData item)
					item.Dispose();
				isShrinking = true;
			}
			return isShrinking;
		}

		/// <summary>
		/// Accepts every item; the size limit is applied afterwards through _Shrink.
		/// </summary>
		protected override bool _TryEnqueue(T data)
		{
            Items.Enqueue(data);
            return true;
		}

		protected override T _Dequeue()
		{
			return Items.Dequeue();
		}

		/// <summary>
		/// Items is null after _Dispose, so the count reads 0 then.
		/// </summary>
		protected override int _Count { get { return Items == null ? 0 : Items.Count; } }

		protected override void _Dispose()
		{
			if (Items != null)
			{
				_Clear();
				Items = null;
			}
		}

		/// <summary>
		/// Counts matching items under the same lock as enqueue and dequeue; returns 0 after
		/// dispose.
		/// </summary>
		public int PositiveConditionCount(Func<T, bool> predicate)
		{
			lock (SyncObj)
			{
				int result = 0;
				if (Items != null)
					foreach (var item in Items)
					{
						if (predicate(item))
							result++;
					}
				return result;
			}
		}

	}
}
