/*
 * Runs queued jobs on this on-prem instance. ExecuteAsync subscribes to event messages and
 * registers CheckForRemoteJobs with the timer task service at the value 10. PENDING and COMPLETE
 * messages force an early poll, and CANCEL messages cancel the matching running job. Each poll
 * dequeues at most one job and starts it on the thread pool, unless load balancer mode is on or
 * the runner count has reached MaxThreads. The runner dictionary is shared state: the event
 * handler reads it, the poll adds to it, and each job's task removes its own entry when it ends.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.Utils.Static.Logging;
using System.Collections.Concurrent;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem
{
    public class OnPremJobQueueConsumerHostedService : BackgroundService
    {
        private readonly ISettingsRepositoryService _settingsRepositoryService;
        private readonly IBootstrapperSettingsService _bootstrapperSettingsService;
        private readonly ITimerTaskService _timerTaskService;
        private readonly IPendingJobQueue _pendingJobQueue;
        private readonly IRemoteExecutionRunnerFactory _remoteExecutionRunnerFactory;
        private readonly IEventService _eventService;
        private readonly ILogger _logger;
        /// <summary>
        /// Assigned after the message handler is attached. Until then, the null-conditional call in
        /// the handler skips the forced run.
        /// </summary>
        private TimerTaskItem _timerEntry;
        /// <summary>
        /// Running jobs keyed by execution id. It is concurrent because the poll, the job tasks on
        /// the thread pool and the event handler all touch it. Its count is the number of busy
        /// slots compared against MaxThreads.
        /// </summary>
        private readonly ConcurrentDictionary<string, IExecutionRunner> _runners = new ConcurrentDictionary<string, IExecutionRunner>();
        private object _lock = new object();

        public OnPremJobQueueConsumerHostedService(ISettingsRepositoryService settingsRepositoryService,
            IBootstrapperSettingsService bootstrapperSettingsService,
            IPendingJobQueue pendingJobQueue,
            IRemoteExecutionRunnerFactory remoteExecutionRunnerFactory,
            ITimerTaskService timerTaskService,
            IEventService eventService,
            ILogger<OnPremJobQueueConsumerHostedService> logger)
        {
            _timerTaskService = timerTaskService;
            _eventService = eventService;
            _settingsRepositoryService = settingsRepositoryService;
            _bootstrapperSettingsService = bootstrapperSettingsService;
            _pendingJobQueue = pendingJobQueue;
            _remoteExecutionRunnerFactory = remoteExecutionRunnerFactory;
            _logger = logger;

            _logger.LogConstruction(this);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _eventService.OnMessageReceived += (messageFilter, messageType, workspaceId, executionId, messageText) =>
            {
                if (messageType == "PENDING" || messageType == "COMPLETE")
                {
                    _logger.LogDebug($"JobQueueConsumerHostedService received {messageType} for job '{executionId}'");
                    // Forcing a run lets a newly queued job, or the next job after one completes,
                    // be taken without waiting out the interval.
                    _timerEntry?.ForceRun();
                }
                else if (messageType == EventTypeConstants.CANCEL && _runners.TryGetValue(executionId, out IExecutionRunner runner))
                {
                    _logger.LogDebug($"JobQueueConsumerHostedService received {EventTypeConstants.CANCEL} for job '{executionId}'");
                    runner.Cancel();
                }
            };

            // The returned entry is kept so the message handler can force a poll.
            _timerEntry = _timerTaskService.RegisterService("OnPremJobRunnerHostedService", "PollingInterval", "Checks for jobs that need to execute", 10, CheckForRemoteJobs);

            await Task.Yield();
        }

        /// <summary>
        /// Check if there is a job to run
        /// </summary>
        private async Task CheckForRemoteJobs()
        {
            try
            {
                // In load balancer mode the job rigs take the queue through the web app's queue
                // controller, and this instance runs none of it.
                if (_bootstrapperSettingsService.Settings.LoadBalancerMode)
                {
                    return;
                }

                // Read on every poll, so a settings change applies at the next tick. Example:
                // MaxThreads 4 with 4 runners returns at once; with 3 runners one more job is
                // dequeued. Because each poll takes at most one job, filling free slots takes
                // several ticks or forced runs.
                int maxThreads = _settingsRepositoryService.GetSettings().MaxThreads;
                if (_runners.Count >= maxThreads)
                {
                    return;
                }

                JobInfoConfigurationHeader jobInfoConfiguration = await _pendingJobQueue.DequeueJobInfo();
                // A null header means the queue had nothing to run.
                if (jobInfoConfiguration is null)
                {
                    return;
                }

                string workspaceId = jobInfoConfiguration.WorkspaceId;
                string executionId = jobInfoConfiguration.ExecutionId;
                _logger.LogDebug($"Ready to process job '{jobInfoConfiguration.Name}' from environment '{workspaceId}' with id '{executionId}' (tasks:{_runners.Count})");

                var remoteExecutionRunner = _remoteExecutionRunnerFactory.CreateInstance();
                // The runner is added before its task starts, so the slot count and CANCEL
                // messages see the job at once.
                _runners.TryAdd(executionId, remoteExecutionRunner);

                //Task.run will assign the job to a thread in threadpool, so this function will not delay a poll
                Task tempTask = Task.Run(async () =>
                {
                    try
                    {
                        _logger.LogDebug($"Running job executable for '{jobInfoConfiguration.Name}' with id '{executionId}'");
                        _logger.LogDebug($"JobQueueConsumerHostedService issued LOADING for job '{executionId}'");
                        // The LOADING message goes out before execution starts and carries the job
                        // name as its text.
                        await _eventService.IssueMessage(string.Empty, "LOADING", workspaceId, executionId, jobInfoConfiguration.Name); //Issue a loading event

                        await remoteExecutionRunner.Execute(executionId, workspaceId, RemoteRunnerExecutionModeEnum.Distribution, jobInfoConfiguration.VerboseLogging);

                    }
                    catch (Exception e)
                    {
                        // Errors are logged here rather than rethrown, since nothing awaits this
                        // task.
                        _logger.LogError(e, $"Error in RunJob {jobInfoConfiguration.Name} '{executionId}'");
                    }
                    finally
                    {
                        // Removing the entry in finally frees the slot whether the job succeeds,
                        // throws or is cancelled.
                        _runners.TryRemove(executionId, out _);
                        _logger.LogDebug($"Finished job executable for '{jobInfoConfiguration.Name}' with id '{executionId}' (tasks:{_runners.Count})");
                    }

                });
            }
            catch (Exception e)
            {
                // Covers failures in settings, dequeue or the runner factory, so no exception
                // leaves the timer callback.
                _logger.LogCritical(e, "Error processing CheckForRemoteJobs");
            }

        }
    }
}
