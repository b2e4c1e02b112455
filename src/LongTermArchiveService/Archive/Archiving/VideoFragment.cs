/*
 * Serializable span of video between a begin frame link and an end frame link. It can test whether
 * a time falls inside it, orders by start time, and merges a fragment list from the database with
 * one from a hash.
 */
using System;
using LongTermArchiveService.Archive.NewArchive;

namespace LongTermArchiveService.Archive.Archiving
{
    [Serializable]
    public class VideoFragment : IComparable<VideoFragment>
    {
        public Guid id;
        public FrameLink begLink;
        public FrameLink endLink;
        public FragmentTypes FragmentType;

        public VideoFragment(Guid id, FrameLink begLink, FrameLink endLink, FragmentTypes fragmentType = FragmentTypes.Normal)
        {
            this.id = id;
            this.begLink = begLink;
            this.endLink = endLink;
            FragmentType = fragmentType;
        }

        public bool ContainsTime(DateTime timestamp)
        {
            // Each bound is widened by 100 ms. For a span of 10:00:00.000 to 10:00:05.000,
            // 10:00:05.080 counts as inside and 09:59:59.850 does not.
            if ((timestamp >= begLink.timestmp.AddMilliseconds(-100)) && (timestamp <= endLink.timestmp.AddMilliseconds(100)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches fragments by id only. If one list is empty, the other array itself is returned,
        /// not a copy. Returns the length of objectsResult, or 0 with objectsResult null when both
        /// lists are empty.
        /// </summary>
        public static int CombineFragments(bool forward, VideoFragment[] objectsFromDb, VideoFragment[] objectsFromHash, out VideoFragment[] objectsResult)
        {
            objectsResult = null;

            if ((objectsFromDb == null || objectsFromDb.Length < 1) && (objectsFromHash == null || objectsFromHash.Length < 1))
            {
                return 0;
            }

            if (objectsFromDb == null || objectsFromDb.Length < 1)
            {
                objectsResult = objectsFromHash;
                return objectsResult.Length;
            }

            if (objectsFromHash == null || objectsFromHash.Length < 1)
            {
                objectsResult = objectsFromDb;
                return objectsFromDb.Length;
            }


            if (forward)
            {
                // Forward: the hash list replaces the database list from the point where the hash
                // list's first fragment appears. Database [A,B,C] with hash [B,D] gives [A,B,D]; a
                // match at index 0 gives the hash list alone, and with no match the hash list is
                // appended.
                int index = -1;
                for (int i = 0; i < objectsFromDb.Length; i++)
                {
                    if (objectsFromDb[i].id == objectsFromHash[0].id)
                    {
                        index = i;
                        break;
                    }
                }
                if (index == -1)
                {
                    objectsResult = new VideoFragment[objectsFromDb.Length + objectsFromHash.Length];
                    Array.Copy(objectsFromDb, objectsResult, objectsFromDb.Length);
                    Array.Copy(objectsFromHash, 0, objectsResult, objectsFromDb.Length, objectsFromHash.Length);
                }
                else if (index == 0)
                {
                    objectsResult = new VideoFragment[objectsFromHash.Length];
                    Array.Copy(objectsFromHash, 0, objectsResult, 0, objectsFromHash.Length);
                }
                else
                {
                    objectsResult = new VideoFragment[index + objectsFromHash.Length];
                    Array.Copy(objectsFromDb, 0, objectsResult, 0, index);
                    Array.Copy(objectsFromHash, 0, objectsResult, index, objectsFromHash.Length);
                }
            }
            else
            {
                // Backward: the database list replaces the hash list from the point where the
                // first database fragment appears. Hash [X,Y,A] with database [A,B] gives
                // [X,Y,A,B]; with no match the hash list comes first.
                int index = -1;
                for (int i = 0; i < objectsFromHash.Length; i++)
                {
                    if (objectsFromHash[i].id == objectsFromDb[0].id)
                    {
                        index = i;
                        break;
                    }
                }
                if (index == -1)
                {
                    objectsResult = new VideoFragment[objectsFromDb.Length + objectsFromHash.Length];
                    Array.Copy(objectsFromHash, objectsResult, objectsFromHash.Length);
                    Array.Copy(objectsFromDb, 0, objectsResult, objectsFromHash.Length, objectsFromDb.Length);
                }
                else if (index == 0)
                {
                    objectsResult = new VideoFragment[objectsFromDb.Length];
                    Array.Copy(objectsFromDb, 0, objectsResult, 0, objectsFromDb.Length);
                }
                else
                {
                    objectsResult = new VideoFragment[index + objectsFromDb.Length];
                    Array.Copy(objectsFromHash, 0, objectsResult, 0, index);
                    Array.Copy(objectsFromDb, 0, objectsResult, index, objectsFromDb.Length);
                }
            }
            return objectsResult.Length;

        }

        /// <summary>
        /// Compares begin timestamps only, so sorting puts fragments in order of start time.
        /// </summary>
        public int CompareTo(VideoFragment subject)
        {
            return begLink.timestmp.CompareTo(subject.begLink.timestmp);
        }
    }
}
