/*
 * Reusable slot holding one T that is created once and refilled many times. TryFill succeeds only
 * while the slot is unused and then marks it used. Dispose disposes the content and frees the
 * slot. Both steps run under the same lock.
 */
using System;

namespace LongTermArchiveService.Archive.Cached {
	public class FilledData<T, TInfo> : IReusable<T, TInfo>, IDisposable where T : class, IFillable<TInfo>, IDisposable, new() {
		private readonly object _locker;
		private readonly T _data;
		private bool _isUsed;

		public FilledData() {
			_locker = new object();
			_isUsed = false;
			_data = new T();
		}

		public bool TryFill(TInfo filledData) {
			lock (_locker) {
				// A slot that is already filled refuses a new fill, so its current content is
				// never overwritten.
				if (_isUsed) {
					return false;
				}
				_data.Fill(filledData);
				_isUsed = true;
				return true;
			}
		}

		public T GetData() {
			return _data;
		}

		public void Dispose() {
			lock (_locker) {
				_data.Dispose();
				_isUsed = false;
			}
		}
	}
}
