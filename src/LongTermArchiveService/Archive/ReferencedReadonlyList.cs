/*
 * Abstract read-only view that adds Count, IndexOf and an indexer on top of ReferencedEnumerable
 * and leaves them for subclasses to implement.
 */
namespace LongTermArchiveService.Archive;
public abstract class ReferencedReadonlyList<T> : ReferencedEnumerable<T> where T : IReferencedData
{
    protected ReferencedReadonlyList(IEnumerable<T> enumerable) : base(enumerable) { }

    public abstract int Count { get; }
    public abstract int IndexOf(T item);

    public abstract T this[int index] { get; }
}
