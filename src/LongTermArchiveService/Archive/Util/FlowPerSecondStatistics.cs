/*
 * Measures how fast values arrive: the sum of added values per second over windows of at least
 * averageIntervalMs. It also records the shortest and longest gap between successive adds in the
 * last finished window. AddValueToFlow accumulates into temporary fields and, once a window has
 * elapsed, publishes them through CalculateStatistics and starts a new window with
 * ClearTempVariables. Timing uses Environment.TickCount in milliseconds, and one lock guards every
 * read and write.
 */
using System;

namespace LongTermArchiveService.Archive.Util;

public class FlowPerSecondStatistics
{
    private readonly int _actualPeriodMs;
    private readonly int _averageIntervalMs;
    private readonly object _objLocker = new();
    private double _addMaxDelayMs;
    private double _addMinDelayMs;
    private double? _flowPerSecond;

    /// <summary>
    /// _lastCalculatedTicks marks the start of the current window, _prevTicks marks the previous
    /// add, and _lastAddTicks feeds the staleness check in FlowPerSecond.
    /// </summary>
    private int _lastAddTicks;
    private int _lastCalculatedTicks;
    private int _prevTicks;
    private int _tmpAddMaxDelayMs;
    private int _tmpAddMinDelayMs;
    private double _tmpSum;

    /// <summary>
    /// The defaults publish statistics over 10-second windows and report a zero rate after 100
    /// seconds without adds.
    /// </summary>
    public FlowPerSecondStatistics(int averageIntervalMs = 10000, int actualPeriodMs = 100000)
    {
        _averageIntervalMs = averageIntervalMs;
        _actualPeriodMs = actualPeriodMs;
    }

    public double? AddMinDelayMs
    {
        get
        {
            lock (_objLocker)
            {
                return _addMinDelayMs;
            }
        }
    }

    public double? AddMaxDelayMs
    {
        get
        {
            lock (_objLocker)
            {
                return _addMaxDelayMs;
            }
        }
    }

    public double? FlowPerSecond
    {
        get
        {
            lock (_objLocker)
            {
                // If no value has been added for actualPeriodMs or longer, this reports 0 instead
                // of the last window's rate. FlowPerSecond is null until the first window
                // completes.
                if (Math.Abs(Environment.TickCount - _lastAddTicks) >= _actualPeriodMs)
                    return 0.0;
                return _flowPerSecond;
            }
        }
    }

    public void AddValueToFlow(double value)
    {
        lock (_objLocker)
        {
            _lastAddTicks = Environment.TickCount;
            var curTicks = Environment.TickCount;
            var absoluteDeltaMs = curTicks - _lastCalculatedTicks;
            var smallDeltaMs = curTicks - _prevTicks;

            // The first add, or TickCount moving backwards (it wraps after about 24.9 days),
            // restarts the window with this value as its sum and resets the published rate to
            // null.
            if (_lastCalculatedTicks == 0 || absoluteDeltaMs < 0 || smallDeltaMs < 0)
            {
                _flowPerSecond = null;
                ClearTempVariables(value, curTicks);
                absoluteDeltaMs = 0;
            }
            else
            {
                ProcessNewValue(value, smallDeltaMs);
                _prevTicks = curTicks;
            }

            // A window closes on the first add that arrives at least averageIntervalMs after the
            // window start, so the actual span can be longer than the interval.
            if (absoluteDeltaMs >= _averageIntervalMs)
            {
                CalculateStatistics(absoluteDeltaMs);
                ClearTempVariables(value, curTicks);
            }
        }
    }

    private void CalculateStatistics(int absoluteDeltaMs)
    {
        // Scales the window sum to a per-second rate. For example, a sum of 500 over 10000 ms
        // gives 500 / 10000 * 1000 = 50.
        _flowPerSecond = _tmpSum / absoluteDeltaMs * 1000;
        _addMinDelayMs = _tmpAddMinDelayMs;
        _addMaxDelayMs = _tmpAddMaxDelayMs;
    }

    private void ProcessNewValue(double value, int smallDeltaMs)
    {
        _tmpSum += value;
        // A stored gap of 0 means no gap has been recorded yet in this window, so the first gap
        // seeds both the minimum and the maximum.
        if (_tmpAddMinDelayMs == 0)
            _tmpAddMinDelayMs = smallDeltaMs;
        else if (_tmpAddMinDelayMs > smallDeltaMs) _tmpAddMinDelayMs = smallDeltaMs;

        if (_tmpAddMaxDelayMs == 0)
            _tmpAddMaxDelayMs = smallDeltaMs;
        else if (_tmpAddMaxDelayMs < smallDeltaMs) _tmpAddMaxDelayMs = smallDeltaMs;
    }

    private void ClearTempVariables(double curValue, int curTicks)
    {
        _tmpSum = curValue;
        _tmpAddMinDelayMs = 0;
        _tmpAddMaxDelayMs = 0;
        _lastCalculatedTicks = curTicks;
        _prevTicks = curTicks;
    }
}
