/*
 * Holds one recurring job's schedule and run state for TimerTaskService's polling loop.
 * IsTimeToRun both tests and claims a run, setting InCall and moving NextRun forward by Interval.
 * The caller must then call CompleteCall when the work ends, or the item never runs again.
 * UpdateInterval and ForceRun pull NextRun into the past so the next poll picks the item up.
 * Dispose only flags the item; the service removes it on its next pass.
 */
#nullable enable
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;

using System;
using System.Threading.Tasks;

public class TimerTaskItem : IDisposable
{
    public TimerTaskItem(string sectionName, string timerName, string description, int suggestedIntervalSeconds, Func<Task> doWorkDelegate, Func<Task>? shutDownDelegate)
    {
        this.SectionName = sectionName;
        this.TimerName = timerName;
        this.Description = description;
        this.Interval = suggestedIntervalSeconds;
        this.DoWorkDelegate = doWorkDelegate;
        this.ShutDownDelegate = shutDownDelegate;
        this.LastRun = DateTime.MinValue;
        // The first run is due one interval after construction, for example 60 seconds after
        // registering with an interval of 60.
        this.NextRun = DateTime.Now.AddSeconds(this.Interval);
    }

    public DateTime LastRun { get; private set; }

    public DateTime NextRun { get; private set; }

    public string Name => SectionName + "." + TimerName;

    public string SectionName { get; }

    public string TimerName { get; }

    public string Description { get; }

    public int Interval { get; private set; }

    public Func<Task> DoWorkDelegate { get; }

    public Func<Task>? ShutDownDelegate { get; }

    public bool InCall { get; private set; }

    public bool Disposed { get; private set; }

    public void UpdateInterval(int newInterval)
    {
        // An unchanged value leaves the schedule alone; a changed value makes the item due on the
        // next poll.
        if(newInterval == this.Interval)
        {
            return;
        }

        this.Interval = newInterval;
        this.NextRun = DateTime.Now.AddSeconds(-1);
    }

    public void ForceRun()
    {
        this.NextRun = DateTime.Now.AddSeconds(-1);
    }

    public void CompleteCall()
    {
        this.InCall = false;
    }

    public bool IsTimeToRun()
    {
        // A zero or negative interval disables the item entirely, including forced runs.
        if (this.Interval <= 0)
        {
            return false;
        }

        if (this.InCall)
        {
            // While the previous call is still in flight, no overlapping run starts; LastRun just
            // keeps tracking the current time.
            this.LastRun = DateTime.Now;
            return false;
        }

        if (DateTime.Now > this.NextRun)
        {
            // Prevents it from coming in while executing
            this.InCall = true;

            // We reset the timer here to a reasonable extent
            // Thus allowing the consumer to control the interval on the fly rather than relying upon startup time.
            this.LastRun = DateTime.Now;
            // The next run counts from when this run starts, not when it ends. With a 30 second
            // interval, a start at t schedules t+30 even if the work takes 20 seconds.
            this.NextRun = this.LastRun.AddSeconds(this.Interval);
            return true;
        }

        return false;
    }

    public void Dispose()
    {
        Disposed = true;
    }
}
