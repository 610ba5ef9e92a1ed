/*
 * Tests for the activity history views. Each test starts from ViewTestSupport.CreateContext and
 * registers the services ActivityHistoryView resolves, many as Fake<T> objects whose named members
 * get handlers. It then renders the view in a grid mode. Execution entries are either written as
 * items under Segments/ws1/Execution in the context's IRepositoryStorageService or recorded
 * through the real JobHistoryDatabaseRepositoryService. The tests then check the rendered markup,
 * the thread the history is read on, the tree of log names and the hold flag after Cancel Hold.
 */
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.WebApp.UI.Monitor;
using Microsoft.Extensions.DependencyInjection;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

public class MonitorViewTests
{
    [Fact]
    public async Task HeldJobsGrid_ListsOnlyTheRunsHeldForDelivery()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        // The history repository is the real one, so the grid reads the entries written to storage
        // below.
        ctx.Services.AddSingleton<IJobHistoryRepositoryService, JobHistoryRepositoryService>();
        ctx.Services.AddSingleton(Fake<IJobHistoryDatabaseRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<ICustomerEventService>.Create());
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IUserTransientStorageProvider>.Create());
        ctx.Services.AddSingleton(Fake<IBaselineService>.Create());
        ctx.Services.AddSingleton(Fake<IServerLicenseProvider>.Create());
        ctx.Services.AddSingleton(Fake<IDebugSettingsService>.Create());
        ctx.Services.AddSingleton(Fake<IUserJobExecutionDatabaseProvider>.Create());
        ctx.Services.AddSingleton(Fake<IJobInfoFactory>.Create());
        ctx.Services.AddSingleton(Fake<IPendingJobQueue>.Create());
        ctx.Services.AddSingleton(Fake<Blazored.LocalStorage.ILocalStorageService>.Create());

        var storage = ctx.Services.GetRequiredService<IRepositoryStorageService>();
        // Two executions that differ only in HoldForDelivery: e1 held, e2 not.
        foreach (var (id, name, held) in new[] { ("e1", "Board Pack", true), ("e2", "Daily Flash", false) })
        {
            // Each execution gets a .db item beside its .json entry under the same id.
            storage.SetItem($"Segments/ws1/Execution/{id}.db", new byte[] { 0 });
            storage.SetItem($"Segments/ws1/Execution/{id}.json", new SaveJobInfoEntry { ExecutionId = id, Name = name, HoldForDelivery = held, Created = DateTime.Now });
        }

        // In HoldForDelivery mode the grid must show Board Pack and not Daily Flash.
        var cut = ctx.Render<ActivityHistoryView>(p => p.Add(x => x.GridMode, ActivityHistoryView.HistoryGridModeEnum.HoldForDelivery));

        Assert.Contains("Board Pack", cut.Markup);
        Assert.DoesNotContain("Daily Flash", cut.Markup);
    }

    /// <summary>
    /// A history change raised off the renderer's thread refills the grid's rows on the renderer's
    /// thread, not while it may be rendering them.
    /// </summary>
    [Fact]
    public async Task HistoryChangedOffTheRenderersThread_RefillsTheGridOnTheRenderersThread()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        Action changed = null;
        var onRenderer = new List<bool>();
        // The handler for add_OnHistoryChanged keeps the delegate the view subscribes, so the test
        // can raise the change itself.
        ctx.Services.AddSingleton(Fake<IJobHistoryRepositoryService>.Create(new()
        {
            ["add_OnHistoryChanged"] = a => changed = (Action)a[0],
            ["GetHistory"] = _ => { onRenderer.Add(ctx.Renderer.Dispatcher.CheckAccess()); return new List<SaveJobInfoEntry>(); }
        }));
        // The remaining services get a Fake with no handlers; the type is only known at run time,
        // so Create is found and invoked by reflection.
        foreach (var type in new[] { typeof(IJobHistoryDatabaseRepositoryService), typeof(IUserTransientStorageProvider), typeof(IBaselineService), typeof(IServerLicenseProvider), typeof(IDebugSettingsService), typeof(IUserJobExecutionDatabaseProvider), typeof(IJobInfoFactory), typeof(IPendingJobQueue), typeof(Blazored.LocalStorage.ILocalStorageService) })
            ctx.Services.AddSingleton(type, typeof(Fake<>).MakeGenericType(type).GetMethod("Create")!.Invoke(null, new object[] { null })!);
        var cut = ctx.Render<ActivityHistoryView>(p => p.Add(x => x.GridMode, ActivityHistoryView.HistoryGridModeEnum.History));

        // Task.Run raises the change on a pool thread, away from the renderer.
        await Task.Run(() => changed());

        // Two reads are expected, the first render and the refill, both on the renderer;
        // WaitForAssertion retries because the refill arrives later.
        cut.WaitForAssertion(() => Assert.Equal(new[] { true, true }, onRenderer));
    }

    /// <summary>The Diagnostics tree shows the run and its runtime jobs by their log names.</summary>
    [Fact]
    public async Task DiagnosticsTree_ListsTheRunsLogs_ByName()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var job = new RuntimeJobV5("Sales job", new List<RuntimeParameterValueV5>(), new()) { Name = "Sales" };
        // One run, Sales_1, of a job named Sales.
        var runs = new List<RuntimeJobHistory> { new("Sales_1", job, new SaveRuntimeJobResult("Sales", "Sales_1"), new(), new()) };

        var cut = ctx.Render<ActivityHistoryDiagnosticsView>(p => p.Add(x => x.JobExecutionDatabase, Fake<IJobExecutionDatabase>.Create(new() { ["GetRuntimeJobHistory"] = _ => runs })));

        // The tree's leaves are Job and the run's log name Sales_1, in that order.
        Assert.Equal(new[] { "Job", "Sales_1" }, cut.FindAll(".k-treeview-leaf-text").Select(x => x.TextContent.Trim()));
    }

    /// <summary>
    /// Cancel Hold on a held run clears its hold, and the run's details open afterwards.
    /// </summary>
    [Fact]
    public async Task CancelHold_ClearsTheHold_AndTheRunsDetailsOpen()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var errors = new List<Exception>();
        // ShowError collects errors for the final check, and ShowConfirm answers yes, so Cancel
        // Hold goes ahead without a prompt.
        ctx.Services.AddScoped(_ => Fake<IUserNotifyService>.Create(new() { ["ShowError"] = a => { errors.Add((Exception)a[0]); return null; }, ["ShowConfirm"] = _ => Task.FromResult(true) }));
        // A new temp folder per run keeps the transient storage of one run from another.
        var transient = new GlobalTransientStorageProvider(new LocalDiskStorage(new RepoPathService(Path.Combine(Path.GetTempPath(), "cw-views-" + Guid.NewGuid().ToString("N")))));
        ctx.Services.AddSingleton<IGlobalTransientStorageProvider>(transient);
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create(new() { ["GetSettings"] = _ => new CommonSettings() }));
        ctx.Services.AddSingleton<IJobHistoryDatabaseRepositoryService, JobHistoryDatabaseRepositoryService>();
        ctx.Services.AddSingleton<IJobHistoryRepositoryService, JobHistoryRepositoryService>();
        ctx.Services.AddSingleton<IUserJobExecutionDatabaseProvider>(p => new UserJobExecutionDatabaseProvider(p.GetRequiredService<IJobHistoryDatabaseRepositoryService>(),
            Fake<IUserTransientStorageProvider>.Create(new() { ["GetTemporaryFolder"] = _ => transient.GetTemporaryFolder() })));
        foreach (var type in new[] { typeof(ICustomerEventService), typeof(IUserTransientStorageProvider), typeof(IBaselineService), typeof(IServerLicenseProvider), typeof(IDebugSettingsService), typeof(IJobInfoFactory), typeof(IPendingJobQueue), typeof(Blazored.LocalStorage.ILocalStorageService), typeof(ElneNia.SoltaRo.BusinessLayer.AppServices.Support.ISupportService) })
            ctx.Services.AddSingleton(type, typeof(Fake<>).MakeGenericType(type).GetMethod("Create")!.Invoke(null, new object[] { null })!);
        // A recorded failure is the simplest way to get one execution entry written to storage.
        await ctx.Services.GetRequiredService<IJobHistoryDatabaseRepositoryService>().RecordJobFailure("Board Pack", "held", null, InvocationMethodEnum.Schedule, new Exception("no reports"));
        var storage = ctx.Services.GetRequiredService<IRepositoryStorageService>();
        var name = storage.GetItemNames("Segments/ws1/Execution").Single(x => x.EndsWith(".json"));
        var entry = storage.GetItem<SaveJobInfoEntry>($"Segments/ws1/Execution/{name}");
        // The entry is then marked held and saved back, so it appears in the HoldForDelivery grid.
        entry.HoldForDelivery = true;
        storage.SetItem($"Segments/ws1/Execution/{name}", entry);

        var cut = ctx.Render<ActivityHistoryView>(p => p.Add(x => x.GridMode, ActivityHistoryView.HistoryGridModeEnum.HoldForDelivery));
        cut.Find("button[title='Cancel Hold']").Click();
        // The name link is clicked after Cancel Hold, so it opens the details of a run that is no
        // longer held.
        cut.Find(".grid-name-link").Click();

        Assert.Empty(errors);
        // The real repository reads the stored entry again, and the hold must be cleared there.
        Assert.False(ctx.Services.GetRequiredService<IJobHistoryRepositoryService>().GetHistory().Single().HoldForDelivery);
        Assert.NotNull(cut.FindComponent<ActivityHistoryDetailsContainerView>());
    }
}
