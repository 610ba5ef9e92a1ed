/*
 * Runs registered timer tasks from a single polling loop. RegisterService reads each interval from
 * the configuration key Timers:{section}:{timer}, falling back to the suggested value, and adds
 * the item under a lock. Run wakes about once per second and drops disposed items. It then starts
 * each item whose IsTimeToRun is true on the thread pool without awaiting it, logging any error
 * and always releasing InCall. After the token is cancelled the loop ends and every shutdown
 * delegate is awaited in turn.
 */
#nullable enable
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using global::ElneNia.Utils.Static;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

public class TimerTaskService : ITimerTaskService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger _logger;

    /// <summary>
    /// The polling period in milliseconds; a task can start up to this long after it falls due.
    /// </summary>
    private readonly int _pollingDelay = 1000;
    private CancellationToken _stoppingToken;

    public List<TimerTaskItem> TimerTaskItems { get; } = new();

    public TimerTaskService(
        IConfiguration configuration,
        ILogger<ITimerTaskService> logger)
    {
        _configuration = configuration;
        _logger = logger.GetLoggerOrDefault<ITimerTaskService>();
    }

    public TimerTaskItem RegisterService(string sectionName, string timerName, string description, int suggestedIntervalSeconds, Func<Task> doWorkDelegate, Func<Task>? shutDownDelegate = null)
    {
        var interval = this.GetAppSetting(sectionName, timerName, suggestedIntervalSeconds);
        var timerTaskItem = new TimerTaskItem(sectionName, timerName, description, interval, doWorkDelegate, shutDownDelegate);
        // The lock is needed because Run prunes and reads the same list from another thread.
        lock (TimerTaskItems)
            TimerTaskItems.Add(timerTaskItem);
        return timerTaskItem;
    }

    public async Task Run(CancellationToken stoppingToken)
    {
        try
        {
            _stoppingToken = stoppingToken;

            // Do work until stopped
            while (!_stoppingToken.IsCancellationRequested)
            {
                try
                {
                    List<TimerTaskItem> taskItemsToRun;
                    lock (TimerTaskItems)
                    {
                        TimerTaskItems.RemoveAll(x => x.Disposed);
                        // IsTimeToRun claims each due item, so the list is evaluated once inside
                        // the lock and the work is started outside it.
                        taskItemsToRun = TimerTaskItems.Where(x => x.IsTimeToRun()).ToList();
                    }
                    foreach (var timerTaskItem in taskItemsToRun)
                    {
                        // The work is not awaited, so a long task does not delay the others; the
                        // token only prevents a task that has not started yet.
                        Task.Run(async () =>
                        {
                            try
                            {
                                _logger.LogDebug($"Running timer task '{timerTaskItem.Name}'. {timerTaskItem.Interval} second interval");
                                await timerTaskItem.DoWorkDelegate.Invoke();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, $"Error calling {timerTaskItem.SectionName}.{timerTaskItem.TimerName}");
                            }
                            finally
                            {
                                // This runs after a failure too, so a throwing task is still
                                // picked up again on its next due time.
                                timerTaskItem.CompleteCall();
                            }
                        }, _stoppingToken);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to run tasks");
                }

                try
                {
                    // Cancellation ends the wait early; the exception is swallowed and the while
                    // condition then ends the loop.
                    await Task.Delay(_pollingDelay, _stoppingToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
            
            // Clean up once we are shutting down
            var shutdownTasks = TimerTaskItems.Where(x => x.ShutDownDelegate != null).ToList();
            foreach (var shutdownTask in shutdownTasks)
            {
                // Shutdown delegates run one after another; if one throws, the rest are skipped
                // and the error is logged as critical.
                await shutdownTask.ShutDownDelegate!.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Epic Error in TimerTaskService.Run");
        }
    }

    private int GetAppSetting(string sectionName, string settingName, int defaultValue)
    {
        var section = this._configuration.GetSection($"Timers:{sectionName}:{settingName}");
        var sectionValue = section?.Value;

        // A missing or non-integer value such as "abc" falls back to the default; "0" is accepted
        // and disables the timer.
        if (!string.IsNullOrEmpty(sectionValue) && int.TryParse(sectionValue, out var value))
        {
            return value;
        }

        return defaultValue;
    }
}
