/*
 * A do-nothing ITimerTaskService: registration returns null and keeps nothing, the item list stays
 * empty, and Run completes at once, so no scheduled work ever runs.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public class NullTimerTaskService : ITimerTaskService
{
    public List<TimerTaskItem> TimerTaskItems { get; } = new List<TimerTaskItem>();

    public TimerTaskItem RegisterService(
        string sectionName,
        string timerName,
        string description,
        int suggestedIntervalSeconds,
        Func<Task> doWorkDelegate,
        Func<Task> shutDownDelegate = null)
    {
        return null;
    }

    public Task Run(CancellationToken stoppingToken)
    {
        return Task.CompletedTask;
    }
}
