/*
 * Holds a fixed array of buckets and hands out the first bucket that accepts a given value.
 */
namespace ArchiveCatalog
{
  public class BucketPool<TItem, TValue>
    where TItem : class , ContainerBase<TItem , TValue> , IItemSink<TValue> , new()
  {
    private readonly int _bucketCount;
    private readonly ItemBucket<TItem , TValue>[] _buckets;

    public BucketPool(int capacity) {
      // Creates one more bucket than the capacity, so a capacity of 3 gives 4 buckets.
      this._bucketCount = capacity + 1;
      this._buckets = new ItemBucket<TItem , TValue>[this._bucketCount];
      for ( int index = 0 ; index < this._bucketCount ; ++index )
        this._buckets[index] = new ItemBucket<TItem, TValue>();
    }

    public BucketBase<TItem> FindBucket(
      TValue value)
    {
      int index = 0;
      // Tries buckets in array order; if none accepts, index reaches _bucketCount and the access
      // below throws IndexOutOfRangeException.
      for ( ; index < this._bucketCount ; ++index )
      {
        if ( this._buckets[index].TryAdd(value) )
          break;
      }
      return this._buckets[index];
    }
  }
}
