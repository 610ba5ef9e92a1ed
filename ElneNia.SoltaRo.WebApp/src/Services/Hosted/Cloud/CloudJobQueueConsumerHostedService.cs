/*
 * Takes queued jobs and runs each in the background, keeping no more runners at once than the
 * MaxConcurrentTasks app setting allows. A timer task calls CheckForRemoteJobs, and PENDING or
 * COMPLETE events force an extra run. Each call takes at most one job from the pending queue. It
 * stores a RemoteExecutionRunner under the job's execution id and removes it when the job ends.
 * The shared _runners dictionary both limits concurrency and lets CANCEL events find the runner
 * for a job.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.Cloud;

public class CloudJobQueueConsumerHostedService : BackgroundService
{

	private readonly ITimerTaskService _timerTaskService;
	private readonly IPendingJobQueue _pendingJobQueue;

	private readonly IEventService _eventService;
	private readonly ICloudConfiguration _cloudConfiguration;
	/// <summary>
	/// Keyed by execution id. An entry exists only while its job's background task is running, so
	/// Count is the number of active jobs.
	/// </summary>
	private readonly ConcurrentDictionary<string, IExecutionRunner> _runners = new();

	private readonly ILogger _logger;
	private readonly TimerTaskItem _timerEntry;

	public CloudJobQueueConsumerHostedService
	(
		ITimerTaskService timerTaskService,
		IPendingJobQueue pendingJobQueue,
		IEventService eventService,
		ICloudConfiguration cloudConfiguration,
		ILogger<CloudJobQueueConsumerHostedService> logger
	)
	{
		_timerTaskService = timerTaskService;
		_pendingJobQueue = pendingJobQueue;
		_eventService = eventService;
		_cloudConfiguration = cloudConfiguration;
		_logger = logger;

		// The handler is attached before _timerEntry is assigned. An event that arrives in that
		// window finds _timerEntry null and is ignored by the null-conditional call.
		_eventService.OnMessageReceived += (messageFilter, messageType, workspaceId, executionId, messageText) =>
		{
			if (messageType == "PENDING" || messageType == "COMPLETE")
			{
				_logger.LogDebug($"JobQueueConsumerHostedService received {messageType} for job '{executionId}'");
				_timerEntry?.ForceRun();
			}
			else if (messageType == "CANCEL")
			{
				// A CANCEL for a job that has no runner here, for example one that has already
				// finished, is ignored.
				if (_runners.TryGetValue(executionId, out var runner))
				{
					_logger.LogDebug($"JobQueueConsumerHostedService received CANCEL for job '{executionId}'");
					runner.Cancel();
				}
			}
		};

		// The returned entry is what the event handler uses to force an immediate check.
		_timerEntry = _timerTaskService.RegisterService
		(
			"CloudJobQueueConsumerHostedService",
			"PollingInterval",
			"Checks for jobs that need to execute",
			10,
			CheckForRemoteJobs
		);

		ContextualLoggerUtils.LogConstruction(_logger, this);
	}


	/// <summary>
	/// Returns right after yielding, because the work is driven by the timer entry and the event
	/// handler set up in the constructor.
	/// </summary>
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		await Task.Yield();
	}


	private async Task CheckForRemoteJobs()
	{
		try
		{
			// Get configuration
			var maxConcurrentTasksSetting = _cloudConfiguration.GetAppSetting(nameof(CloudJobQueueConsumerHostedService), "MaxConcurrentTasks", "2");
			// A setting that is not an integer, such as "abc", falls back to 2.
			if (!int.TryParse(maxConcurrentTasksSetting, out var maxConcurrentTasks))
			{
				maxConcurrentTasks = 2;
			}

			// Look for work and process any found
			if (_runners.Count >= maxConcurrentTasks)
			{
				return;
			}

			var jobInfo = await _pendingJobQueue.DequeueJobInfo();
			if (jobInfo == null)
				return;

			var customerId = jobInfo.CustomerId;
			var workspaceId = jobInfo.WorkspaceId;
			var executionId = jobInfo.ExecutionId;
			var jobName = jobInfo.Name;
			var verboseLogging = jobInfo.VerboseLogging;

			_logger.LogDebug($"Ready to process job '{jobName}' with id '{executionId}'  for customer '{customerId}' (tasks:{_runners.Count})");

			var runner = new RemoteExecutionRunner("CloudMultiTenantJobRunner", customerId, _logger);
			// The runner must be registered before the task starts, so that a CANCEL arriving
			// during LOADING can find it.
			_runners.TryAdd(executionId, runner);

			// Not awaited, so the check returns at once and the job runs independently. Any
			// failure is logged inside the task.
			_ = Task.Run(async () =>
			{
				try
				{
					_logger.LogDebug($"Running job executable for '{jobName}' with id '{executionId}' for customer '{customerId}'");

					// Run the job
					_logger.LogDebug($"JobQueueConsumerHostedService issued LOADING for job '{executionId}' for customer '{customerId}'");
					await _eventService.IssueMessage(customerId, "LOADING", workspaceId, executionId, jobName);
					await runner.Execute(executionId, workspaceId, RemoteRunnerExecutionModeEnum.Distribution, verboseLogging);
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, $"Error in RunJob {jobName} '{executionId}' for customer '{customerId}'");
				}
				finally
				{
					// Frees the concurrency slot on success or failure. The next timer tick or
					// COMPLETE event can then dequeue another job.
					_runners.TryRemove(executionId, out _);
					_logger.LogDebug($"Finished job executable for '{jobName}' with id '{executionId}' for customer '{customerId}' (tasks:{_runners.Count})");
				}
			});
		}
		catch (Exception ex)
		{
			_logger.LogCritical(ex, "Error processing CheckForRemoteJobs");
		}
	}
}
