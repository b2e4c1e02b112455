/*
 * Keeps a fixed set of maxConsumers + 1 reusable slots and hands out the first slot that accepts a
 * fill. A slot becomes fillable again only once every reference to its previous fill is released.
 */
namespace LongTermArchiveService.Archive.Cached {
	public class DataDistributor<T, TInfo> where T : class, IReusable<T, TInfo>, IFillable<TInfo>, new() {
		private readonly int _bufferLength;
		private readonly FilledDataReference<T, TInfo>[] _filledDataBuffer;

		public DataDistributor(int maxConsumers) {
			// There is one slot more than the number of consumers.
			_bufferLength = maxConsumers + 1;
			_filledDataBuffer = new FilledDataReference<T, TInfo>[_bufferLength];
			for (var i = 0; i < _bufferLength; i++) {
				_filledDataBuffer[i] = new FilledDataReference<T, TInfo>();
			}
		}

		public IDataReference<T> GetNewDataRef(TInfo filledData) {
			var bufferIndex = 0;
			for (; bufferIndex < _bufferLength; bufferIndex++) {
				if (_filledDataBuffer[bufferIndex].TryFill(filledData)) {
					break;
				}
			}
			// If no slot accepts the fill, bufferIndex ends at _bufferLength and this indexing
			// throws IndexOutOfRangeException.
			return _filledDataBuffer[bufferIndex];
		}
	}
}
