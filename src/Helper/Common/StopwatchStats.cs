/*
 * Times repeated intervals between Start and Stop and adds each finished interval to a running
 * count, total, minimum and maximum, all under one lock. Results formats these values; for
 * intervals of 2 and 4 ms it reports count=2, total=6, mean=3, min=2 and max=4.
 */
using System;
using System.Diagnostics;
using BelteVik.Control.Interface;

namespace BelteVik.Helper.Common
{
    /// <summary>
    /// Times repeated Start/Stop intervals and keeps their count, total, minimum and maximum.
    /// Stop without a running interval does nothing.
    /// </summary>
    public class StopwatchStats : IStats
    {
        private readonly Stopwatch _sw = new Stopwatch();
        private readonly object _lock = new object();
        private long _count;
        private double _totalMs;
        /// <summary>
        /// MaxValue lets the first Stop set the minimum, and Reset puts this value back.
        /// </summary>
        private double _minMs = double.MaxValue;
        private double _maxMs;

        public string Category { get; set; } = "";
        public string Description { get; set; } = "";

        public void Start()
        {
            lock (_lock)
            {
                // Restart means that calling Start while an interval is running throws that
                // interval away uncounted.
                _sw.Restart();
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                // A second Stop, or a Stop after Reset, returns without adding an interval.
                if (!_sw.IsRunning)
                    return;
                _sw.Stop();
                double ms = _sw.Elapsed.TotalMilliseconds;
                _count++;
                _totalMs += ms;
                _minMs = Math.Min(_minMs, ms);
                _maxMs = Math.Max(_maxMs, ms);
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _sw.Reset();
                _count = 0;
                _totalMs = 0;
                _minMs = double.MaxValue;
                _maxMs = 0;
            }
        }

        public string Results
        {
            get
            {
                lock (_lock)
                {
                    // This early return avoids dividing by zero and printing MaxValue as the
                    // minimum.
                    if (_count == 0)
                        return "count=0";
                    return Str.SafeFmt("count={0}, total={1:F3} ms, mean={2:F3} ms, min={3:F3} ms, max={4:F3} ms",
                        _count, _totalMs, _totalMs / _count, _minMs, _maxMs);
                }
            }
        }

        /// <summary>
        /// The clone gets the totals and labels but its own new stopwatch, so an interval running
        /// in this object is not carried over.
        /// </summary>
        public object Clone()
        {
            lock (_lock)
            {
                return new StopwatchStats
                {
                    Category = Category,
                    Description = Description,
                    _count = _count,
                    _totalMs = _totalMs,
                    _minMs = _minMs,
                    _maxMs = _maxMs,
                };
            }
        }

        public override string ToString()
        {
            return Results;
        }
    }
}
