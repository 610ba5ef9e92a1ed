/*
 * Times nested steps by building a tree of instances around a static "current" pointer.
 * Constructing one starts its timer, attaches it as a child of whichever instance is current, and
 * makes itself current. Disposing it stops the timer, records the end time and elapsed
 * milliseconds, and restores its parent as current. Instances must therefore be disposed in
 * reverse order of creation, as nested using blocks do. Disposing the root walks the whole tree
 * depth first through WriteLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ElneNia.Utils.Service
{
    // designed based off of logic in https://www.codeproject.com/Tips/155581/Action-Stopwatch
    public class StopWatchTimerService : IDisposable
    {
        /// <summary>
        /// Static, so one pointer is shared across the process; it refers to the innermost instance
        /// not yet disposed.
        /// </summary>
        public static StopWatchTimerService GlobalCurrentStopWatch { get; set; }

        private readonly Stopwatch _stopwatch;

        private readonly object _lock = new object();

        public string Step { get; }

        public string Extra { get; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public long Elapsed { get; set; }

        public StopWatchTimerService Parent { get; set; }

        public List<StopWatchTimerService> Children { get; set; } = new List<StopWatchTimerService>();

        public StopWatchTimerService(string step, string extra = "")
        {
            lock (_lock)
            {
                GlobalCurrentStopWatch?.AddChild(this);
                GlobalCurrentStopWatch = this;
            }

            // Tabs are replaced because the log line uses tabs as column separators.
            Step = step.Replace("\t", " ");
            Extra = extra.Replace("\t", " ");

            _stopwatch = new Stopwatch();
            _stopwatch.Start();
            StartTime = DateTime.Now;
        }

        void AddChild(StopWatchTimerService stopWatchTimerServiceChild)
        {
            Children.Add(stopWatchTimerServiceChild);
            stopWatchTimerServiceChild.Parent = this;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _stopwatch.Stop();
                EndTime = DateTime.Now;
                Elapsed = _stopwatch.ElapsedMilliseconds;
                if (Parent == null)
                {
                    WriteLog(0);
                }
                GlobalCurrentStopWatch = Parent;
            }
        }

        private void WriteLog(int depth = 0)
        {
            // Depth is shown with dots, two per level: depth 2 gives "....", placed before both
            // the elapsed value and the step name.
            var tabs = new string('.', depth * 2);

            var logLine = string.Format(
            "\t{0}\t{1}{2}\t{3}{4}\t{5}\t{6}\t{7}",
            depth, tabs, Elapsed, tabs, Step, Extra,
            StartTime.ToLongTimeString(), EndTime.ToLongTimeString());

            foreach (var item in Children)
            {
                item.WriteLog(depth + 1);
            }
        }
    }
}
