/*
 * Owns one TItem created at construction and feeds values into it under a lock until it is
 * disposed. Dispose takes the same lock, so no Fill runs during or after disposal, and TryAdd then
 * returns false. GetItem takes no lock.
 */
using System;
namespace ArchiveCatalog
{
  public class SynchronizedHolder<TItem, TValue> : ContainerBase<TItem , TValue>, IDisposable
    where TItem : class , IItemSink<TValue> , IDisposable , new()
  {
    private readonly object _syncRoot;
    private readonly TItem _item;
    private bool _disposed;

    public SynchronizedHolder() {
      this._syncRoot = new object();
      this._disposed = false;
      this._item = new TItem();
    }

    public bool TryAdd(TValue value) {
      lock ( this._syncRoot )
      {
        if ( this._disposed )
          return false;
        this._item.Fill(value);
        return true;
      }
    }

    public TItem GetItem() {
      return this._item;
    }

    public void Dispose() {
      lock ( this._syncRoot )
      {
        this._item.Dispose();
        this._disposed = true;
      }
    }
  }
}
