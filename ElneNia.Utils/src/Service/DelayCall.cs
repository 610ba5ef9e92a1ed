using System;
using System.Timers;

namespace ElneNia.Utils.Service
{
    /// <summary>
    /// Simple class to make an action that is called once after a time
    /// </summary>
    public class DelayCall : Timer
    {
        public DelayCall(Action action, double delay)
        {
            // With AutoReset false, Elapsed fires once. delay is in milliseconds, and the timer
            // starts on construction.
            AutoReset = false;
            Interval = delay;
            Elapsed += (sender, args) =>
            {
                action();
            };
            Start();
        }
    }
}
