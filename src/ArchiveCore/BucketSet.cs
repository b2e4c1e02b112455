using System;

namespace ArchiveCore {
/// <summary>
///     Set of key buckets that returns the bucket accepting a key.
/// </summary>
/// <typeparam name="TData">Type of the items held in the buckets.</typeparam>
/// <typeparam name="TTagType">Type of the key.</typeparam>
public class BucketSet<TData, TTagType> where TData : class,
    IBucketItem<TData, TTagType>, IKeyed<TTagType>,
    new() {
    /// <summary>
    /// Always one more than the count passed to the constructor.
    /// </summary>
    private readonly int _categoriesCount;
    private readonly KeyBucket<TData, TTagType>[] _sortedTaggedDataCategories;

    /// <summary>
    ///     Initializes a new instance of a class.
    /// </summary>
    /// <param name="negativeTimeFlagsCount">Number of categories; one more bucket is added.</param>
    public BucketSet(int negativeTimeFlagsCount) {
        // The extra bucket comes after the counted categories, so a constructor argument of 0
        // still yields one bucket.
        _categoriesCount = negativeTimeFlagsCount + 1;
        _sortedTaggedDataCategories = new KeyBucket<TData, TTagType>[_categoriesCount];

        for (int i = 0; i < _categoriesCount; i++) {
            _sortedTaggedDataCategories[i] = new KeyBucket<TData, TTagType>();
        }
    }

    /// <summary>
    ///     Method returns the first bucket that accepts the key.
    /// </summary>
    /// <param name="data">Key to look up</param>
    /// <returns>The bucket corresponding to the key</returns>
    public IKeyBucket<TData> GetBucket(
        TTagType data) {
        // Buckets are tried in array order and the first one that accepts the key wins, so their
        // order decides where overlapping keys go.
        int index = 0;
        while (index < _categoriesCount) {
            if (_sortedTaggedDataCategories[index].Accepts(data)) {
                break;
            }

#pragma warning disable CA1508 // Avoid dead conditional code
            index++;
#pragma warning restore CA1508 // Avoid dead conditional code
        }

        // If no bucket accepts the key, index equals _categoriesCount and this indexing throws
        // IndexOutOfRangeException.
        return _sortedTaggedDataCategories[index];
    }
}
}
