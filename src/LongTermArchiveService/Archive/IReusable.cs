namespace LongTermArchiveService.Archive
{
  /// <summary>
  /// Reusable objects interface.
  /// </summary>
  /// <typeparam name="T">Data type.</typeparam>
  /// <typeparam name="TInfo">Stated that can be passed in a filler.</typeparam>
  public interface IReusable<out T, in TInfo> : System.IDisposable
    where T : class, IFillable<TInfo>, System.IDisposable, new()
  {
    /// <summary>
    /// Try to fill the data object received from the repository.
    /// </summary>
    /// <param name="filledData">Parameters for filling.</param>
    /// <returns>If you could fill </returns>
    bool TryFill(TInfo filledData);

    /// <summary>
    /// Get up the object depending on the parameters previously feeling.
    /// </summary>
    /// <returns>reusable Object data.</returns>
    /// <remarks>
    /// It is assumed that it fill an object, and then immediately call this method. When two methods are used in different thread, it can lead to unpredictable results.
    /// </remarks>
    T GetData();
  }
}
