/*
 * Tracks per-drive archive statistics, watches one external drive's occupied space, times logged
 * operations, and searches a composite archive by querying each child archive and merging what it
 * finds. DriveUsageTracker gathers counts, written gigabytes and minimum times under one lock and
 * periodically writes them to the statistics log, then clears them. ExternalArchiveSpaceMonitor
 * starts a background thread in its constructor that refreshes a cached byte count.
 * CompositeArchiveSearcher opens a disposable search per child and passes each child's fragments
 * through RecordFragmentMerger: open/close events, then a sweep into non-overlapping spans, then
 * joining spans whose gap is within a tolerance.
 */
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace ArchiveFrames
{
    internal class DriveUsageTracker : DriveUsageBase
    {
 /// <summary>
 /// Guards all three dictionaries; the flush takes this lock again, which is allowed because C#
 /// locks are re-entrant on the same thread.
 /// </summary>
 private readonly object syncRoot = new object();
 private readonly SortedDictionary<Guid, int> lowPriorityCounts = new();
 private readonly SortedDictionary<Guid, double> writtenGigabytes = new();
 private readonly SortedDictionary<Guid, DateTime> minArchiveUtcTimes = new();
 private int lastFlushTick = Environment.TickCount;

    public void IncrementLowPriorityCount(Guid driveId)
    {
lock (syncRoot)
{
// Flushing runs before the increment, so a count added here survives into the next report instead
// of being cleared.
FlushStatisticsIfDue();
int count;
if (!lowPriorityCounts.TryGetValue(driveId, out count))
{
count = 0;
}
lowPriorityCounts[driveId] = count + 1;
}

    }

    public void AddWrittenBytes(Guid driveId, long bytes)
    {
lock (syncRoot)
{
FlushStatisticsIfDue();
double gigabytes;
if (!writtenGigabytes.TryGetValue(driveId, out gigabytes))
{
gigabytes = 0.0;
}
// Bytes become binary gigabytes: 1073741824 bytes adds 1.0, 536870912 adds 0.5.
writtenGigabytes[driveId] = gigabytes + ((double)bytes / 1024.0 / 1024.0 / 1024.0);
}

    }

    public void SetMinArchiveUtcTime(Guid driveId, DateTime utcTime)
    {
lock (syncRoot)
{
// Overwrites any earlier value, so the report shows the last time set per drive, and unlike the
// other two setters this one never triggers a flush.
minArchiveUtcTimes[driveId] = utcTime;
}

    }

    private void FlushStatisticsIfDue()
    {
// TickTimer.HasElapsed takes lastFlushTick by reference and decides whether 10000 has passed; only
// then is a report built.
if (TickTimer.HasElapsed(ref lastFlushTick, 10000.0))
{
lock (syncRoot)
{
string report = "drive Id - Times In Low Priority:" + Environment.NewLine;
foreach (KeyValuePair<Guid, int> item in lowPriorityCounts)
{
report += $"{item.Key} - {item.Value}{Environment.NewLine}";
}
report += Environment.NewLine;
report = report + "drive Id - writed GB" + Environment.NewLine;
foreach (KeyValuePair<Guid, double> item2 in writtenGigabytes)
{
report += $"{item2.Key} - {item2.Value:0.00000}{Environment.NewLine}";
}
report += Environment.NewLine;
report = report + "drive Id - Min Archive UTC Time" + Environment.NewLine;
foreach (KeyValuePair<Guid, DateTime> item3 in minArchiveUtcTimes)
{
report += $"{item3.Key} - {item3.Value}{Environment.NewLine}";
}
report += Environment.NewLine;
LogHub.Statistics.Info(report);
// All statistics reset after each report, so every report covers only the time since the previous
// flush.
lowPriorityCounts.Clear();
writtenGigabytes.Clear();
minArchiveUtcTimes.Clear();
}
}
    }
    }

    internal class ArchiveRoute
    {
        private ArchiveSource source;
        private ArchiveTarget target;
        private ArchiveChannel channel;
        private bool isActive;

        public ArchiveSource GetSource()
        {
return source;
    }

        private void SetSource(ArchiveSource value)
        {
source = value;
    }

        public ArchiveTarget GetTarget()
        {
return target;
    }

        private void SetTarget(ArchiveTarget value)
        {
target = value;
    }

        public ArchiveChannel GetChannel()
        {
return channel;
    }

        private void SetChannel(ArchiveChannel value)
        {
channel = value;
    }

        public bool GetIsActive()
        {
return isActive;
    }

        private void SetIsActive(bool value)
        {
isActive = value;
    }

        /// <summary>
        /// Setters are private, so a route's source, target, channel and active flag are fixed at
        /// construction.
        /// </summary>
        public ArchiveRoute(ArchiveSource source, ArchiveTarget target, ArchiveChannel channel, bool isActive)
        {
SetSource(source);
SetTarget(target);
SetChannel(channel);
SetIsActive(isActive);
    }
    }

    internal class ExternalArchiveSpaceMonitor : ArchiveSpaceMonitorBase
    {
 private readonly Guid driveId;
		private readonly FilesInfoRepository filesInfoRepository;
 private long occupiedBytes;
    private readonly object syncRoot = new();

    public ExternalArchiveSpaceMonitor(Guid driveId, FilesInfoRepository filesInfoRepository)
    {
if (filesInfoRepository == null)
{
throw new ArgumentNullException("filesInfoRepository");
}
this.driveId = driveId;
this.filesInfoRepository = filesInfoRepository;
// The polling thread starts here, so the first reads of GetDriveOccupiedBytes may return 0 until
// the loop has stored a value.
ThreadWrapper.Run(MonitorLoop, $"ExternalArchiveOccupiedSpace drive={this.driveId}");
    }

    public long GetDriveOccupiedBytes()
    {
lock (syncRoot)
{
return occupiedBytes;
}
    }

    private void MonitorLoop(ThreadArgs args)
    {
try
{
while (args.IsNotCanceled)
{
long bytes = ReadOccupiedBytes();
lock (syncRoot)
{
occupiedBytes = bytes;
}
// Refreshes every 5000 ms for as long as the thread arguments report it as not canceled.
Thread.Sleep(5000);
}
}
catch (Exception exception)
{
lock (syncRoot)
{
// An escaping exception ends the loop for good; the cached value stays 0 from then on.
occupiedBytes = 0L;
}
LogHub.Main.Fatal(exception, $"ExternalArchiveOccupiedSpace drive={driveId}");
}
    }

    private long ReadOccupiedBytes()
    {
long num = 0L;
try
{
// Takes the first entry whose logical drive id matches; with no match, or if the repository
// throws, the result stays 0.
DriveArchiveEntry entry = filesInfoRepository.GetDriveEntries().Find(IsOwnDrive);
if (entry != null)
{
num += entry.OccupiedBytes;
// A negative occupied size is clamped to 0.
if (num < 0)
{
num = 0L;
}
}
}
catch (Exception exception)
{
LogHub.Main.Error(exception, "Error in getdriveoccupiedbytes ().");
}
return num;
    }

    private bool IsOwnDrive(DriveArchiveEntry entry)
    {
return entry.Drive.ArchiveLogicDriveId == driveId;
    }
    }

    internal class ExecutionTimeLogger : ILogSink
    {
 private readonly bool enabled;
		private readonly ArchiveLogger logger;
 private readonly Stopwatch stopwatch = new();

    public ExecutionTimeLogger(ArchiveLogger logger, bool enabled)
    {
this.enabled = enabled;
this.logger = logger;
    }

    public void LogInfo(string message)
    {
// Stopwatch.Start resumes without resetting, so elapsed time adds up across successive
// LogInfo/LogError pairs on the same instance.
stopwatch.Start();
WriteStart(message);
    }

    public void LogError(string message)
    {
stopwatch.Stop();
WriteElapsed(message);
    }

    private void WriteStart(string message)
    {
if (enabled)
{
Write(message);
}
    }

    private void Write(string message)
    {
if (enabled)
{
logger.Info(message);
}
    }

    private void WriteElapsed(string message)
    {
if (enabled)
{
try
{
// Milliseconds to seconds, written with four decimals: 1234 ms is logged as 1.2340 seconds.
double num = (double)stopwatch.ElapsedMilliseconds / 1000.0;
Write($"{message} execution time =. {num:0.0000} seconds.");
}
catch (Exception exception)
{
LogHub.Main.Error(exception, "Error in forming a string in a log.");
}
}
    }
    }

    internal class RecordFragmentMerger
    {
        public static List<RecordFragment> MergeFragments(List<RecordFragment> fragments, double toleranceSeconds)
        {
// All fragments produced get the first input fragment's type; an empty input uses the default
// value and yields an empty list.
FragmentTypes fragmentTypes = fragments.Any() ? fragments.First().FragmentType : default;
return JoinCloseFragments(BuildFragments(ToEvents(fragments), fragmentTypes), fragmentTypes, toleranceSeconds);
        }

        /// <summary>
        /// Sorted intervals join when the last one ends on the same calendar date the next one
        /// starts. The merged interval takes the later interval's ChannelId and the later of the two
        /// ends.
        /// </summary>
        public static List<ArchiveDateTimeInterval> MergeAdjacentIntervals(List<ArchiveDateTimeInterval> intervals)
        {
List<ArchiveDateTimeInterval> list = new List<ArchiveDateTimeInterval>(intervals);
// Sorting a copy leaves the caller's list unchanged; the order comes from
// ArchiveDateTimeInterval's own comparison.
list.Sort();
List<ArchiveDateTimeInterval> list2 = new List<ArchiveDateTimeInterval>();
foreach (ArchiveDateTimeInterval item in list)
{
if (list2.Count > 0 && list2.Last().EndArchiveDateTime.Date == item.StartArchiveDateTime.Date)
{
ArchiveDateTimeInterval item2 = new ArchiveDateTimeInterval(list2.Last().StartArchiveDateTime, (item.EndArchiveDateTime > list2.Last().EndArchiveDateTime) ? item.EndArchiveDateTime : list2.Last().EndArchiveDateTime, item.ChannelId);
list2.RemoveAt(list2.Count - 1);
list2.Add(item2);
}
else
{
list2.Add(item);
}
}
return list2;
    }

        private static List<RecordFragment> JoinCloseFragments(List<RecordFragment> fragments, FragmentTypes fragmentType, double toleranceSeconds)
        {
List<RecordFragment> result = new List<RecordFragment>();
foreach (var item in fragments)
{
RecordFragment recordFragment = item;
if (result.Count > 0)
{
RecordFragment recordFragment2 = result.Last();
// Math.Abs means a gap or an overlap up to the tolerance joins. With tolerance 3, [1,8] then
// [10,12] has gap 2 and becomes [1,12].
if (Math.Abs((recordFragment2.ToTimeUtc - recordFragment.FromTimeUtc).TotalSeconds) <= toleranceSeconds)
{
result.RemoveAt(result.Count - 1);
// The joined fragment ends at the later fragment's end, which the sweep has already made the later
// end.
recordFragment = new RecordFragment(recordFragment2.FromTimeUtc, recordFragment.ToTimeUtc, fragmentType);
}
}
result.Add(recordFragment);
}
return result;
    }

        /// <summary>
        /// Sweeps the sorted events with num as the count of open fragments, merging overlapping
        /// input into one span per stretch of nonzero depth. Example [1,5],[3,8],[10,12]: O1 starts
        /// [1,1], O3 extends to [1,3], C5 to [1,5], C8 to [1,8] at depth 0, O10 emits [1,8] and
        /// starts [10,10], C12 extends to [10,12], emitted after the loop.
        /// </summary>
        private static List<RecordFragment> BuildFragments(List<FragmentEvent> events, FragmentTypes fragmentType)
        {
List<RecordFragment> list = new List<RecordFragment>();
int num = 0;
RecordFragment item = new RecordFragment(DateTime.MinValue, DateTime.MinValue, fragmentType);
bool flag = false;
foreach (FragmentEvent item2 in events)
{
// The depth check comes before the counter changes, so an event reached at depth 0 starts a new
// span and an event inside one extends its end.
if (num == 0)
{
if (flag)
{
list.Add(item);
}
item = new RecordFragment(item2.TimeUtc, item2.TimeUtc, fragmentType);
flag = true;
}
if (num > 0)
{
item = new RecordFragment(item.FromTimeUtc, item2.TimeUtc, fragmentType);
}
if (item2.Type == EventType.Open)
{
num++;
continue;
}
num--;
}
if (flag)
{
list.Add(item);
}
return list;
    }

        private static List<FragmentEvent> ToEvents(List<RecordFragment> fragments)
        {
List<FragmentEvent> list = new List<FragmentEvent>();
foreach (RecordFragment item in fragments)
{
DateTime value = item.FromTimeUtc;
DateTime value2 = item.ToTimeUtc;
// A reversed fragment is swapped so its open event never comes after its close.
if (value > value2)
{
DateTime dateTime = value;
value = value2;
value2 = dateTime;
}
list.Add(new FragmentEvent(value, EventType.Open));
list.Add(new FragmentEvent(value2, EventType.Close));
}
// Ordering follows FragmentEvent's own comparison, which the sweep relies on to see events in time
// order.
list.Sort();
return list;
    }
    }

    internal class MediaChunkSet
    {
        public MediaChunkWithDependencies[] chunks;

        public MediaStreamStatuses streamStatuses;
    }

    internal class CompositeArchiveSearcher : ArchiveSearchBase<ArchiveNode>, IDisposable
    {
 private readonly ArchiveNode archive;
		private readonly SearchSettings settings;
 private readonly bool extendedSearch;

    /// <summary>
    /// Holds nothing to release; each child search is disposed inside GetChildSearches.
    /// </summary>
    public void Dispose()
    {
    }

    public ArchiveNode GetArchive()
    {
return archive;
    }

    public ArchiveSearch CreateSearch(DateTime startTime, SearchTypes searchType)
    {
try
{
return new ArchiveSearchRunner(archive, settings, startTime, searchType, extendedSearch);
}
catch (ArchiveInternalException)
{
// An internal archive error gives an empty search instead of an exception.
return new EmptyArchiveSearch();
}
    }

    public List<RecordFragment> FindFragmentsInRange(DateTime from, DateTime to)
    {
List<RecordFragment> list = new List<RecordFragment>();
foreach (ArchiveSearchBase<ChildArchiveDescriptor> item2 in GetChildSearches())
{
List<RecordFragment> fragments = item2.FindFragmentsInRange(from, to);
double tolerance = GetMergeToleranceSeconds(item2.GetArchive());
// Merging happens per child with that child's tolerance, so fragments from different children are
// appended as they are and may overlap.
List<RecordFragment> collection = RecordFragmentMerger.MergeFragments(fragments, tolerance);
list.AddRange(collection);
}
return list;
    }

    public List<RecordFragment> FindFragmentsSince(DateTime from)
    {
List<RecordFragment> list = new List<RecordFragment>();
foreach (ArchiveSearchBase<ChildArchiveDescriptor> item2 in GetChildSearches())
{
List<RecordFragment> fragments = item2.FindFragmentsSince(from);
double tolerance = GetMergeToleranceSeconds(item2.GetArchive());
List<RecordFragment> collection = RecordFragmentMerger.MergeFragments(fragments, tolerance);
list.AddRange(collection);
}
return list;
    }

    public List<ArchiveDateTimeInterval> FindIntervals(DateTime from, DateTime to)
    {
List<ArchiveDateTimeInterval> list = new List<ArchiveDateTimeInterval>();
foreach (ArchiveSearchBase<ChildArchiveDescriptor> item2 in GetChildSearches())
{
List<ArchiveDateTimeInterval> collection = item2.FindIntervals(from, to);
list.AddRange(collection);
}
// Unlike fragments, intervals from all children are merged together in one pass.
list = RecordFragmentMerger.MergeAdjacentIntervals(list);
return list;
    }

    public CompositeArchiveSearcher(ArchiveNode archive, SearchSettings settings, bool extendedSearch = false)
    {
this.archive = archive;
this.settings = settings;
this.extendedSearch = extendedSearch;
    }

    private IEnumerable<ArchiveSearchBase<ChildArchiveDescriptor>> GetChildSearches()
    {
foreach (ChildArchiveDescriptor item in ChildArchiveDescriptor.GetChildren(archive))
{
ArchiveSearchBase<ChildArchiveDescriptor> childSearch = new ChildArchiveSearch(item, settings, extendedSearch);
// The child search is disposed when the caller moves to the next item or stops enumerating, so it
// must not be used after that.
using (childSearch)
{
yield return childSearch;
}
}
    }

    private static double GetMergeToleranceSeconds(ChildArchiveDescriptor descriptor)
    {
// Kind 0 joins fragments up to 3 seconds apart; every other kind allows 60 seconds.
if (descriptor.Kind != 0)
{
return 60.0;
}
return 3.0;
    }
    }
}
