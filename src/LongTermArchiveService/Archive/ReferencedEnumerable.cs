/*
 * Base class for collections of IReferencedData items that is itself IReferencedData. Enumeration
 * goes straight to the wrapped sequence, and Dispose disposes every item in it. Subclasses supply
 * CreateReferencedCopy.
 */
using System.Collections;

namespace LongTermArchiveService.Archive;
public abstract class ReferencedEnumerable<T> : IEnumerable<T>, IReferencedData where T : IReferencedData
{
    protected readonly IEnumerable<T> Enumerable;

    protected ReferencedEnumerable(IEnumerable<T> enumerable)
    {
        if (enumerable == null)
            throw new ArgumentNullException(nameof(enumerable));

        Enumerable = enumerable;
    }

    public abstract IReferencedData CreateReferencedCopy();

    public void Dispose()
    {
        // The empty using block disposes each item. The language skips null entries instead of
        // throwing.
        foreach (var item in Enumerable)
            using (item) { }
    }

    public IEnumerator<T> GetEnumerator() { return Enumerable.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}
