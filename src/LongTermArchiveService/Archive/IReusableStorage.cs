namespace LongTermArchiveService.Archive
{

  /// <summary>
  /// A repository of reusable objects.
  /// </summary>
  /// <typeparam name="T">Data type.</typeparam>
  public interface IReusableStorage<T>
  {
    /// <summary>
    /// Get array of data from the repository.
    /// </summary>
    /// <param name="size">Minimum size of the array.</param>
    /// <returns>array.</returns>
    T[] AcquireData(int size);

    /// <summary>
    /// Return array in the store for later use.
    /// </summary>
    /// <param name="array">Array for return.</param>
    void ReleaseData(T[] array);
  }
}
