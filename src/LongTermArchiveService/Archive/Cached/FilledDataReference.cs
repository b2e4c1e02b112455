using System;

namespace LongTermArchiveService.Archive.Cached {
	public class FilledDataReference<T, TInfo> : IReusable<T, TInfo>, IDataReference<T>
		where T : class, IFillable<TInfo>, IDisposable, new() {
		private DataReference<FilledData<T, TInfo>> _dataReference;

		private FilledDataReference(DataReference<FilledData<T, TInfo>> dataReference) {
			_dataReference = dataReference;
		}

		public bool TryFill(TInfo filledData) {
			// Filling goes to the shared FilledData, so every copy of this reference sees the new
			// content. The last release of the previous fill freed the slot, so each fill starts a new count.
			var filledDataContainer = _dataReference.GetData();
			if (!filledDataContainer.TryFill(filledData)) {
				return false;
			}
			_dataReference = new DataReference<FilledData<T, TInfo>>(filledDataContainer);
			return true;
		}

		public FilledDataReference() {
			var dataContainer = new FilledData<T, TInfo>();
			_dataReference = new DataReference<FilledData<T, TInfo>>(dataContainer);
		}

		public IDataReference<T> CreateReferencedCopy() {
			// The copy takes its own counted reference, so each holder releases its own share.
			return new FilledDataReference<T, TInfo>(
				(DataReference<FilledData<T, TInfo>>)_dataReference.CreateReferencedCopy());
		}

		public T GetData() {
			return _dataReference.GetData().GetData();
		}

		public void Dispose() {
			// Disposing a copy drops its share of the count; the last release frees the
			// FilledData for refilling.
			_dataReference.Dispose();
		}
	}
}
