/*
 * Registers periodic work items under a section and timer name, and runs them with a stopping
 * token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;

public interface ITimerTaskService
{
    List<TimerTaskItem> TimerTaskItems { get; }
    /// <summary>
    /// The interval is only a suggestion, and shutDownDelegate is optional with a default of null.
    /// </summary>
    TimerTaskItem RegisterService(string sectionName, string timerName, string description,
                                  int suggestedIntervalSeconds,
                                  Func<Task> doWorkDelegate, Func<Task> shutDownDelegate = null);


    Task Run(CancellationToken stoppingToken);
}
