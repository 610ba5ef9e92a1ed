using System;
using System.Linq;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;

/// <summary>
/// Starts the jobs of the workspace's schedules that are due: each due schedule's jobs are made
/// into one job info and queued for the runner. A schedule that never ran only records the time
/// as its baseline, so it first runs at the next occurrence after it was saved.
/// </summary>
public class ScheduledJobService : IScheduledJobService
{
    private readonly IScheduleRepositoryService _scheduleRepositoryService;
    private readonly IJobInfoFactory _jobInfoFactory;
    private readonly IPendingJobQueue _pendingJobQueue;
    private readonly ILogger _logger;

    public ScheduledJobService(IScheduleRepositoryService scheduleRepositoryService, IJobInfoFactory jobInfoFactory, IPendingJobQueue pendingJobQueue, ILogger<IScheduledJobService> logger = null)
    {
        _scheduleRepositoryService = scheduleRepositoryService;
        _jobInfoFactory = jobInfoFactory;
        _pendingJobQueue = pendingJobQueue;
        _logger = logger.GetLoggerOrDefault<IScheduledJobService>();
    }

    public async Task CheckSchedules()
    {
        if (!_scheduleRepositoryService.GetSchedulerSettings().Enabled)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        foreach (var schedule in _scheduleRepositoryService.GetSchedules())
        {
            if (schedule.LastRunTime == null && !schedule.RunNowFlag)
            {
                schedule.LastRunTime = now;
                _scheduleRepositoryService.AddUpdateSchedule(schedule);
                continue;
            }

            if (!schedule.IsDue(now))
            {
                continue;
            }

            // Saved before the jobs are queued, so a failing schedule is not retried on every check.
            if (!schedule.RunNowFlag)
            {
                schedule.LastRunTime = now;
            }
            schedule.RunNowFlag = false;
            schedule.LastActualRunTime = now;
            _scheduleRepositoryService.AddUpdateSchedule(schedule);

            try
            {
                var overrides = schedule.ParameterOverrides.Select(x => new JobParameterOverrideModel(x)).ToList();
                var jobInfo = await _jobInfoFactory.CreateScheduleJobInfo(schedule, schedule.ItemList, overrides,
                    schedule.Notification, schedule.NotificationFailureOnly, schedule.HoldForDelivery);
                if (jobInfo != null)
                {
                    jobInfo.ScheduleId = schedule.Id;
                    _pendingJobQueue.EnqueueJobInfo(jobInfo);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Schedule '{name}' failed to start its jobs", schedule.Name);
            }
        }
    }
}
