/*
 * Tests ScheduledItem's rules: a cron occurrence after LastRunTime, the Enabled and RunNowFlag
 * switches, inclusion and exclusion day filters, filter-day validation, the next run time and the
 * frequency wording. CheckSchedules is then run against a file repository holding one due and one
 * not-due schedule. Two small classes record what gets queued and build a minimal job
 * configuration per schedule.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class SchedulingTests
{
    [Fact]
    public void ScheduledItem_IsDueWhenItsOccurrenceHasComeAndTheDayPassesTheFilter()
    {
        // Now is read once, so every IsDue call compares against the same instant.
        var now = DateTimeOffset.Now;
        var today = now.LocalDateTime.ToShortDateString();
        // Ten minutes since the last run ensures that a five-minute occurrence has passed,
        // whatever the current minute.
        ScheduledItem Every5Minutes() => new() { Enabled = true, Frequency = "*/5 * * * *", LastRunTime = now.AddMinutes(-10) };

        Assert.True(Every5Minutes().IsDue(now));
        // Asked one minute before the last run, the next occurrence still lies ahead, so the item
        // is not due.
        Assert.False(new ScheduledItem { Enabled = true, Frequency = "*/5 * * * *", LastRunTime = now }.IsDue(now.AddMinutes(-1)));
        // With no LastRunTime set, the item is not reported due.
        Assert.False(new ScheduledItem { Enabled = true, Frequency = "*/5 * * * *" }.IsDue(now));

        var disabled = Every5Minutes();
        disabled.Enabled = false;
        Assert.False(disabled.IsDue(now));
        disabled.RunNowFlag = true;
        // RunNowFlag makes even a disabled schedule due.
        Assert.True(disabled.IsDue(now));

        var excluded = Every5Minutes();
        excluded.FilterDaysMode = FilterDaysModeEnum.Exclusion;
        // Yesterday too: just after midnight, the occurrence after the last run falls on the day before.
        excluded.FilterDays = new List<string> { now.LocalDateTime.AddDays(-1).ToShortDateString(), today };
        Assert.False(excluded.IsDue(now));
        excluded.FilterDaysMode = FilterDaysModeEnum.Inclusion;
        // The same two days under inclusion allow the passed occurrence, so the item is due.
        Assert.True(excluded.IsDue(now));

        // The list holds a dash-joined date range and an entry that is not a date, and
        // ValidateFilterDays rejects the list.
        excluded.FilterDays = new List<string> { $"{today}-{now.LocalDateTime.AddDays(2).ToShortDateString()}", "not a date" };
        Assert.False(excluded.ValidateFilterDays());
    }

    [Fact]
    public void ScheduledItem_PassesOverAnOccurrenceOnAFilteredDay_AndRunsAtItsNextOccurrence()
    {
        // Going five days back keeps every occurrence in the past, so the result does not depend
        // on the time the test runs.
        var day = DateTime.Today.AddDays(-5);
        var schedule = new ScheduledItem { Enabled = true, Frequency = "0 8 * * *", LastRunTime = day.AddDays(-1).AddHours(8), FilterDaysMode = FilterDaysModeEnum.Exclusion, FilterDays = new List<string> { day.ToShortDateString() } };

        // Worked case: the last run was at 08:00 the day before day, day's 08:00 falls on an
        // excluded date, so the next run is 08:00 the day after.
        Assert.Equal(day.AddDays(1).AddHours(8), schedule.GetNextRunTime());
        // At 00:30 on the day after, that 08:00 occurrence has not yet come; at 08:01 it has, so
        // the item is due.
        Assert.False(schedule.IsDue(day.AddDays(1).AddMinutes(30)));
        Assert.True(schedule.IsDue(day.AddDays(1).AddHours(8).AddMinutes(1)));
    }

    [Fact]
    public void ScheduledItem_DescribesItsFrequency()
    {
        Assert.Equal("At 08:00, only on Monday", new ScheduledItem { Frequency = "0 8 * * 1" }.GetFrequencyMessage());
        // An expression that does not parse yields a fixed message instead of throwing.
        Assert.Equal("Not specified", new ScheduledItem { Frequency = "not cron" }.GetFrequencyMessage());
    }

    [Fact]
    public async Task CheckSchedules_QueuesTheJobsOfADueScheduleOnly()
    {
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        var schedules = new ScheduleRepositoryService(new OnPremStaticWorkspaceLocator("ws1"), storage, new NullAuditService());
        // The scheduler is switched on before the check, since the due schedule is expected to be
        // queued.
        schedules.SetSchedulerSettings(new SchedulerSettings { Enabled = true });
        var due = new ScheduledItem { Name = "Due", Enabled = true, Frequency = "*/5 * * * *", LastRunTime = DateTimeOffset.Now.AddMinutes(-10), ItemList = new List<string> { "job1" } };
        schedules.AddUpdateSchedule(due);
        // This one fires only at midnight on 1 January and has just run, so it is not expected to
        // be queued.
        schedules.AddUpdateSchedule(new ScheduledItem { Name = "Later", Enabled = true, Frequency = "0 0 1 1 *", LastRunTime = DateTimeOffset.Now });
        var queue = new Queue();

        await new ScheduledJobService(schedules, new JobInfos(), queue).CheckSchedules();

        var queued = Assert.Single(queue.Jobs);
        Assert.Equal("Due", queued.Name);
        Assert.Equal(due.Id, queued.ScheduleId);
        // CheckSchedules stores a later LastRunTime on the due schedule, which moves its next
        // occurrence past the one just queued.
        Assert.True(schedules.GetSchedule(due.Id).LastRunTime > due.LastRunTime);
    }

    /// <summary>
    /// Records the configurations it is given; the scheduler path tested here never dequeues.
    /// </summary>
    private class Queue : IPendingJobQueue
    {
        public List<JobInfoConfiguration> Jobs { get; } = new();
        public void EnqueueJobInfo(JobInfoConfiguration jobConfiguration) => Jobs.Add(jobConfiguration);
        public Task<JobInfoConfigurationHeader?> DequeueJobInfo() => throw new NotSupportedException();
        public void Dispose() { }
    }

    /// <summary>
    /// Only CreateScheduleJobInfo is implemented, returning a configuration named after the
    /// schedule so the queued job can be matched; the other members throw if reached.
    /// </summary>
    private class JobInfos : IJobInfoFactory
    {
        public Task<JobInfoConfiguration?> CreateScheduleJobInfo(ScheduledItem scheduledItem, List<string> itemList, List<JobParameterOverrideModel> parameterOverrides, string notification, bool failureOnly, bool holdForDelivery)
            => Task.FromResult<JobInfoConfiguration?>(new JobInfoConfiguration("c1", "ws1", scheduledItem.Name, InvocationMethodEnum.Schedule));
        public Task<JobInfoConfiguration> CreateContributionJobInfo(string projectId) => throw new NotSupportedException();
        public JobInfoConfiguration CreateReleaseReportsJobInfo(string name, string executionId, List<RuntimeJobHistory> historyJobs) => throw new NotSupportedException();
        public JobInfoConfiguration CreateJobInfo(string name, List<RuntimeJobV5> runtimeJobs, InvocationMethodEnum invocationMethod) => throw new NotSupportedException();
        public Task<JobInfoConfiguration?> CreateAPIJobInfo(string jobIdNameOrPath, string parameterOverrideList = "", string notificationList = "") => throw new NotSupportedException();
        public Task<JobInfoConfiguration?> CreateApiJobInfo(ApiJobSpecification spec) => throw new NotSupportedException();
        public Task<JobInfoConfiguration> CreateTIProcessJobInfo(string serverListLine, string notificationListLine, string jobLine, bool holdForDelivery = false) => throw new NotSupportedException();
    }
}
