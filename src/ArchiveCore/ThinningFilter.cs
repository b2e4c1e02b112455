/*
 * Decides, per drive identity, whether a deletion mark may be written. It remembers the time of
 * the last accepted mark for each identity in a concurrent dictionary shared by all calls.
 */
using System;

namespace ArchiveCore {

internal class ThinningFilter {
    #region Private fields

    private readonly ThinningRuleProvider _thinningRuleProvider;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<DriveIdentity, DateTime>
        _addedDeletionMarkInfoDictionary;

    #endregion

    /// <summary>
    ///     Initializes a new instance of a class.
    /// </summary>
    public ThinningFilter(ThinningRuleProvider thinningRuleProvider) {
        if (thinningRuleProvider is null) {
            throw new ArgumentNullException(nameof(thinningRuleProvider));
        }

        this._thinningRuleProvider = thinningRuleProvider;
        this._addedDeletionMarkInfoDictionary = new System.Collections.Concurrent.ConcurrentDictionary<DriveIdentity,
            DateTime>();
    }

    /// <summary>
    /// The checks run in order. A rule that needs no thinning allows the mark even for a suppressed
    /// request, a suppressed request is refused, and otherwise the interval test decides.
    /// </summary>
    public bool CanWriteDeletionMark(
        ThinningRequest userOperationStorageSystemPolicyInfo) {
        DriveIdentity flag = userOperationStorageSystemPolicyInfo.Identity;

        FileOptions tagValueForMaxLevel = this._thinningRuleProvider
            .Resolve(flag);

        // if the current tag doesn't require thinning, allow writing deleted records
        if (!tagValueForMaxLevel.RequiresThinning) {
            return true;
        }

        if (userOperationStorageSystemPolicyInfo.IsSuppressed) {
            return false;
        }

        // if the current tag requires thinning, deleted records are allowed
        // once the rule's interval has passed since the last one was written
        return this.IsIntervalElapsed(flag, tagValueForMaxLevel, userOperationStorageSystemPolicyInfo);
    }

    #region Private methods

    private bool IsIntervalElapsed(
        DriveIdentity flag,
        FileOptions tagValueForFullLevel,
        ThinningRequest userOperationActiveFileInfo) {
        // The first request for an identity is always accepted, and its time is recorded.
        if (!this._addedDeletionMarkInfoDictionary.TryGetValue(
            flag, out DateTime lastAddedDeletionMarkTime)) {
            this.RememberMark(flag, userOperationActiveFileInfo);
            return true;
        }

        // The minimum gap in seconds is 1/Rate. A Rate of 0.5 gives 2 seconds, while a Rate of 0
        // or below is clamped to 1e-08, giving 100,000,000 seconds.
        double allowWriteFromSeconds =
            1 / Math.Max(tagValueForFullLevel.Rate, 1e-08);

        // Elapsed time comes from the request's own Time, not a clock. A request older than the
        // stored time yields a negative span and is refused, and a refused request leaves the
        // stored time unchanged.
        bool allowWrite = (userOperationActiveFileInfo.Time -
                           lastAddedDeletionMarkTime).TotalSeconds >= allowWriteFromSeconds;
        if (allowWrite) {
            this.RememberMark(flag, userOperationActiveFileInfo);
        }

        return allowWrite;
    }

    private void RememberMark(DriveIdentity flag, ThinningRequest userOperationActiveFileInfo) {
        this._addedDeletionMarkInfoDictionary[flag] =
            userOperationActiveFileInfo.Time;
    }

    #endregion
}
}
