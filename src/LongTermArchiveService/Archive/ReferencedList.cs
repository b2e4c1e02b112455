/*
 * List that owns its items. Add and Insert store a referenced copy of the given item rather than
 * the item itself, and Clear, RemoveAt and Dispose dispose the stored copies.
 */
namespace LongTermArchiveService.Archive;
public class ReferencedList<T> : ReferencedReadonlyList<T> where T : IReferencedData
{
    private readonly IList<T> _list;

    public ReferencedList() : base(new List<T>())
    {
        // Enumerable is the List<T> passed to the base class, so this cast succeeds and both
        // fields refer to the same list.
        _list = (IList<T>)Enumerable;
    }

    public override int Count { get { return _list.Count; } }
    public override T this[int index] { get { return _list[index]; } }

    public override int IndexOf(T item) { return _list.IndexOf(item); }

    public override IReferencedData CreateReferencedCopy()
    {
        var refList = new ReferencedList<T>();
        // Each item goes through Add, so the new list takes its own copies. If any copy or add
        // fails, the partly filled list is disposed before the exception is rethrown.
        try
        {
            foreach (var item in _list)
                refList.Add(item);
            return refList;
        }
        catch { refList.Dispose(); throw; }
    }
    public ReferencedList<T> CreateReferencedListCopy()
    {
        return (ReferencedList<T>)CreateReferencedCopy();
    }

    public new void Add(T item)
    {
        var copyRefItem = item;
        // A null item is stored as null without taking a copy.
        if (copyRefItem != null)
            copyRefItem = (T)copyRefItem.CreateReferencedCopy();

        // If storing fails, the new copy is disposed so it does not leak, and the exception is
        // rethrown.
        try
        {
            _list.Add(copyRefItem);
        }
        catch { using (copyRefItem) { } throw; }
    }

    public new void Clear()
    {
        // Every stored item is disposed before the list is emptied, because the list owns them.
        foreach (var item in _list)
            using (item) { }
        _list.Clear();
    }
    public new void Insert(int index, T item)
    {
        var copyRefItem = item;
        if (copyRefItem != null)
            copyRefItem = (T)copyRefItem.CreateReferencedCopy();

        try
        {
            _list.Insert(index, copyRefItem);
        }
        catch { using (copyRefItem) { } throw; }
    }
    public new void RemoveAt(int index)
    {
        // An index out of range throws here, before anything is removed or disposed.
        using (var item = _list[index])
        {
            _list.Remove(item);
        }
    }
}
