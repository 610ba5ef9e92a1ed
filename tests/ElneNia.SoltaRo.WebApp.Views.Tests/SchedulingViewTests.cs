/*
 * Renders the scheduling views with bUnit against a real ScheduleRepositoryService and
 * TimerTaskService, with the job history and job database services supplied by Fake<T>.Create,
 * then checks what the views leave in the repository. The first test drives the add flow to the
 * end and ties the next-run time the list shows to IsDue. The second interleaves
 * ScheduledJobService.CheckSchedules with a click in the view and counts enqueued jobs. The third
 * edits filter days in the dialog and reads them back from the ScheduledItem the dialog was given.
 */
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using System.Globalization;
using ElneNia.SoltaRo.WebApp.UI.Dialogs;
using ElneNia.SoltaRo.WebApp.UI.Scheduling;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

public class SchedulingViewTests
{
    [Fact]
    public async Task AddedSchedule_IsSavedWithItsJobs_AndListed()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var job = new NavigationModelRw(new SaveNavigationModel { Id = "job1", Name = "Monthly Pack", Type = JobTypeEnum.Job });
        ctx.Services.AddSingleton<IScheduleRepositoryService, ScheduleRepositoryService>();
        ctx.Services.AddSingleton<ITimerTaskService>(new TimerTaskService(new ConfigurationBuilder().Build(), null));
        ctx.Services.AddSingleton(Fake<IJobHistoryRepositoryService>.Create());
        // The only navigation item is job1, so the single checkbox under .schedule-items is the
        // one for job1, and the saved ItemList must hold exactly that id.
        ctx.Services.AddSingleton(Fake<IJobDatabaseServiceRw>.Create(new() { ["GetNavigationHierarchy"] = _ => new List<NavigationModelRw> { job } }));

        var cut = ctx.Render<SchedulingView>();
        // The button is picked by its text, not a class. The editor it opens provides the name,
        // enabled and item inputs used below.
        cut.FindAll("button").First(b => b.TextContent.Contains("Add Schedule")).Click();
        cut.Find("input.schedule-name").Change("Month end");
        cut.Find("input.schedule-enabled").Change(true);
        cut.Find(".schedule-items input[type=checkbox]").Change(true);
        // Update saves and closes the editor, which is why .schedule-editor must be gone
        // afterwards.
        cut.Find("button.schedule-update").Click();

        var saved = Assert.Single(ctx.Services.GetRequiredService<IScheduleRepositoryService>().GetSchedules());
        Assert.Equal("Month end", saved.Name);
        // No frequency was entered, so this is the editor's default: the cron expression for 08:00
        // every Monday.
        Assert.Equal("0 8 * * 1", saved.Frequency);
        Assert.Equal("job1", Assert.Single(saved.ItemList));
        Assert.Empty(cut.FindAll(".schedule-editor"));
        Assert.Contains("Month end", cut.Markup);
        // The scheduler starts the occurrence that the list shows as the next run.
        var next = saved.GetNextRunTime()!.Value;
        // The "g" format is the current culture's short date plus short time, so this matches only
        // if the list formats the next run the same way.
        Assert.Contains(next.ToString("g"), cut.Markup);
        Assert.True(saved.IsDue(new DateTimeOffset(next)));
    }

    /// <summary>
    /// Run on a list read, or Update in an editor opened, before the scheduler last ran the
    /// schedule starts it once, not a second time for the occurrence the scheduler already ran.
    /// </summary>
    [Theory]
    [InlineData("#RunSchedule")]
    [InlineData("button.schedule-update")]
    public async Task ScheduleSaved_FromAViewReadBeforeTheSchedulerRan_RunsOnce(string button)
    {
        await using var ctx = ViewTestSupport.CreateContext();
        ctx.Services.AddSingleton<IScheduleRepositoryService, ScheduleRepositoryService>();
        ctx.Services.AddSingleton<ITimerTaskService>(new TimerTaskService(new ConfigurationBuilder().Build(), null));
        ctx.Services.AddSingleton(Fake<IJobHistoryRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IJobDatabaseServiceRw>.Create(new() { ["GetNavigationHierarchy"] = _ => new List<NavigationModelRw>() }));
        var schedules = ctx.Services.GetRequiredService<IScheduleRepositoryService>();
        // The schedule runs hourly at minute 0 and last ran two hours back, so an occurrence is
        // already due when the scheduler first checks.
        schedules.AddUpdateSchedule(new ScheduledItem { Name = "Hourly", Enabled = true, Frequency = "0 * * * *", LastRunTime = DateTimeOffset.Now.AddHours(-2) });
        var queued = 0;
        // The scheduler shares the repository singleton with the view, so both work on the same
        // stored schedules. Every EnqueueJobInfo call on its queue bumps queued.
        var scheduler = new ScheduledJobService(schedules,
            Fake<IJobInfoFactory>.Create(new() { ["CreateScheduleJobInfo"] = _ => Task.FromResult(new JobInfoConfiguration("c1", "ws1", "Hourly", InvocationMethodEnum.Schedule)) }),
            Fake<IPendingJobQueue>.Create(new() { ["EnqueueJobInfo"] = _ => queued++ }));

        var cut = ctx.Render<SchedulingView>();
        // Opens the schedule from the list before the scheduler runs, so the view holds the
        // schedule as read with the older LastRunTime.
        cut.Find(".option-link").Click();
        // Enqueues the overdue occurrence, so queued is 1 from here on.
        await scheduler.CheckSchedules();
        cut.Find(button).Click();
        // Two checks follow the click, so any start repeated on a later check would push the count
        // past the expected value.
        await scheduler.CheckSchedules();
        await scheduler.CheckSchedules();

        // Run adds exactly one start on top of the scheduled one. Update from the stale copy adds
        // none, because the occurrence it could make due again was already run.
        Assert.Equal(button == "#RunSchedule" ? 2 : 1, queued);
    }

    [Fact]
    public async Task FilterDays_AreTakenOnePerRow_AndAnInvalidRowIsFlagged()
    {
        // The rows are parsed as en-US month/day/year dates, so the culture is fixed before the
        // dialog renders.
        CultureInfo.CurrentCulture = new CultureInfo("en-US");
        await using var ctx = ViewTestSupport.CreateContext();
        var schedule = new ScheduledItem { Name = "Month end", FilterDaysMode = FilterDaysModeEnum.Exclusion };

        var cut = ctx.Render<EditScheduleFilterDaysDialogView>(p => p.Add(x => x.ScheduledItem, schedule));
        // The first row is valid and the second is not; one bad row is enough for the invalid
        // marker to appear.
        cut.Find("textarea").Change("12/25/2024\nnot a day");
        Assert.NotEmpty(cut.FindAll("i.filter-days-invalid"));

        cut.Find("textarea").Change("12/25/2024\n12/30/2024-12/31/2024");
        Assert.Empty(cut.FindAll("i.filter-days-invalid"));
        // Rows are stored as typed, one string per row. A range written as two dates joined by a
        // hyphen stays a single entry.
        Assert.Equal(new[] { "12/25/2024", "12/30/2024-12/31/2024" }, schedule.FilterDays);
    }
}
