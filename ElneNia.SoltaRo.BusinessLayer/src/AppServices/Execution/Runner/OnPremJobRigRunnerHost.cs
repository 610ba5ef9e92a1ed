/*
 * Pulls jobs from the pending queue and starts each one on its own execution runner, tracking
 * active runners by execution id. CheckForRemoteJobs reads this instance's load balancer entry and
 * stops if the entry is missing or disabled, or if the instance is already at its job limit.
 * Otherwise it dequeues one job. The runner is registered before its background task starts, so
 * OnCancel and GetRunnerExecutionIds can see it. The task removes the runner when execution ends
 * or fails.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer;
using ElneNia.Utils.Static.Logging;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Compare;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;

public class OnPremJobRigRunnerHost : IJobRigRunnerHost
{
    private readonly IBootstrapperSettingsService _bootstrapperSettingsService;
    private readonly ILoadBalancerRepositoryService _loadBalancerRepositoryService;
    private readonly IPendingJobQueue _pendingJobQueue;
    private readonly IRemoteExecutionRunnerFactory _remoteExecutionRunnerFactory;
    private readonly IEventService _eventService;
    private readonly ILogger _logger;
    /// <summary>
    /// Active runners are keyed by execution id. The dictionary is concurrent because background
    /// tasks remove entries while polling adds and reads them.
    /// </summary>
    private readonly ConcurrentDictionary<string, IExecutionRunner> _runners = new();

    public OnPremJobRigRunnerHost(
        IBootstrapperSettingsService bootstrapperSettingsService,
        ILoadBalancerRepositoryService loadBalancerRepositoryService,
        IPendingJobQueue pendingJobQueue,
        IEventService eventService,
        IRemoteExecutionRunnerFactory remoteExecutionRunnerFactory,
        ILogger<OnPremJobRigRunnerHost> logger)
    {
        _bootstrapperSettingsService = bootstrapperSettingsService;
        _loadBalancerRepositoryService = loadBalancerRepositoryService;
        _pendingJobQueue = pendingJobQueue;
        _eventService = eventService;
        _remoteExecutionRunnerFactory = remoteExecutionRunnerFactory;
        _logger = logger;

        _logger.LogConstruction(this);
    }

    /// <summary>
    /// A cancel was issued by an end user.  The job should instruct its child runner(s) to cease
    /// processing additional data or output, and gracefully do any cleanup, and terminate.
    /// </summary>
    public void OnCancel(string executionId)
    {
        // Unknown execution ids, including jobs that have already finished, are ignored.
        if (_runners.TryGetValue(executionId, out var executionRunner))
        {
            _logger.LogDebug($"OnPremJobRigRunnerHost received CANCEL for job '{executionId}'");
            executionRunner.Cancel();
        }
    }

    public List<string> GetRunnerExecutionIds()
    {
        // The keys are copied into a new list, so later changes to the runners do not affect it.
        return _runners.Keys.ToList();
    }

    public async Task CheckForRemoteJobs()
    {
        try
        {
            var instanceId = _bootstrapperSettingsService.Settings.InstanceId;
            var loadBalancerServerItem = _loadBalancerRepositoryService.GetEntry(instanceId);
            if (loadBalancerServerItem == null)
            {
                _logger.LogWarning($"No load balancer entry found for instance '{instanceId}'");
                return;
            }
            if(!loadBalancerServerItem.Enabled)
                return;

            // The limit counts runners still in the dictionary. With MaxJobs 4 and four jobs
            // running, nothing is dequeued. Each call starts at most one job.
            if (_runners.Count >= loadBalancerServerItem.MaxJobs)
                return;

            var jobInfoConfiguration = await _pendingJobQueue.DequeueJobInfo();
            if (jobInfoConfiguration == null)
                return;

            var workspaceId = jobInfoConfiguration.WorkspaceId;
            var executionId = jobInfoConfiguration.ExecutionId;
            _logger.LogDebug($"Ready to process job '{jobInfoConfiguration.Name}' from workspace '{workspaceId}' with id '{executionId}' (tasks:{_runners.Count})");

           
            var remoteExecutionRunner = _remoteExecutionRunnerFactory.CreateInstance();
            _runners.TryAdd(executionId, remoteExecutionRunner);

            // The job runs as a background task that is not awaited, so the poll returns at once.
            // Failures inside it are handled by its own catch.
            _ = Task.Run(async () =>
            {
                try
                {
                    _logger.LogDebug($"Running job executable for '{jobInfoConfiguration.Name}' with id '{executionId}'");

                    _logger.LogDebug($"OnPremJobRigJobQueueConsumerHostedService issued LOADING for job '{executionId}'");
                    // Listeners are told the job is loading before the runner starts executing.
                    await _eventService.IssueMessage(string.Empty, "LOADING", workspaceId, executionId, jobInfoConfiguration.Name);

                    await remoteExecutionRunner.Execute(
                        executionId: executionId,
                        workspaceId: workspaceId,
                        executionMode: RemoteRunnerExecutionModeEnum.Distribution,
                        verboseLogging: jobInfoConfiguration.VerboseLogging);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error in RunJob {jobInfoConfiguration.Name} '{executionId}'");
                }
                finally
                {
                    // Removal in the finally frees a job slot whether execution succeeded or
                    // threw.
                    _runners.TryRemove(executionId, out _);
                    _logger.LogDebug($"Finished job executable for '{jobInfoConfiguration.Name}' with id '{executionId}' (tasks:{_runners.Count})");
                }
            });
        }
        catch (Exception ex)
        {
            // The outer catch covers the settings lookup, dequeue and runner creation, but not the
            // background task.
            _logger.LogCritical(ex, "Error processing CheckForRemoteJobs");
        }
    }
}
