namespace LongTermArchiveService.Archive
{
  /// <summary>
  /// A decrement count.
  /// </summary>
  public interface IReleasable
  {
    /// <summary>
    /// Increase download.
    /// </summary>
    /// <param name="cnt">The number of consumers.</param>
    void AddConsumers(int cnt);

    ///<summary>
    /// Reduce the load.
    /// </summary>
    ///<param name="cnt">The number of consumers.</param>
    void DelConsumers(int cnt);
  }
}
