/*
 * Reference-counted handle that shares one disposable object. Every copy shares one private
 * container whose count starts at 1 for the first handle. Each Dispose lowers the count, and the
 * object is disposed when it reaches zero.
 */
using System;
using System.Threading;

namespace LongTermArchiveService.Archive.Cached {
	public class DataReference<T> : IDataReference<T>
		where T : class, IDisposable {
		private class ReferencedDataContainer {
			/// <summary>
			/// Shared by every handle made from the same original. It is changed only through
			/// Interlocked.
			/// </summary>
			private int _totalRefCount;
			private readonly T _data;

			public ReferencedDataContainer(T data) {
				_totalRefCount = 1;
				_data = data;
			}

			internal void AddReference() {
				Interlocked.Increment(ref _totalRefCount);
			}

			internal void DelReference() {
				// Interlocked.Decrement lets only the one thread that reaches zero dispose the
				// data.
				if (Interlocked.Decrement(ref _totalRefCount) == 0) {
					DisposeData();
				}
			}

			private void DisposeData() {
				lock (_data) {
					if (_data != null) {
						_data.Dispose();
					}
				}
			}
		}

		private readonly T _data;
		private readonly ReferencedDataContainer _container;

		public DataReference(T data) {
			_container = new ReferencedDataContainer(data);
			_data = data;
		}

		private DataReference(T data, ReferencedDataContainer container) {
			_container = container;
			_data = data;
		}

		public T GetData() {
			return _data;
		}

		public IDataReference<T> CreateReferencedCopy() {
			// The count is raised before the new handle exists, so the data cannot be disposed
			// while the copy is made.
			_container.AddReference();
			return new DataReference<T>(_data, _container);
		}

		public void Dispose() {
			_container.DelReference();
		}
	}
}
