/*
 * An immutable recorded time span with a fragment type. Fragments sort by start time, then by end
 * time.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    [Serializable]
    public struct RecordFragment : IComparable<RecordFragment>
    {
        #region Data

        public readonly DateTime FromTimeUtc;
        public readonly DateTime ToTimeUtc;
        public readonly FragmentTypes FragmentType;

        #endregion

        #region Ctor

        public RecordFragment(DateTime fromTimeUtc, DateTime toTimeUtc, FragmentTypes fragmentType = FragmentTypes.Normal)
        {
            FromTimeUtc = fromTimeUtc;
            ToTimeUtc = toTimeUtc;
            FragmentType = fragmentType;
        }
        #endregion

        #region IComparable<RecordFragment> Members

        /// <summary>
        /// The fragment type is ignored, so spans with equal bounds compare as 0. For example,
        /// 10:00 to 10:05 sorts before 10:00 to 10:07.
        /// </summary>
        public int CompareTo(RecordFragment other)
        {
            int res = FromTimeUtc.CompareTo(other.FromTimeUtc);
            return res != 0 ? res : ToTimeUtc.CompareTo(other.ToTimeUtc);
        }

        #endregion
    }
}
