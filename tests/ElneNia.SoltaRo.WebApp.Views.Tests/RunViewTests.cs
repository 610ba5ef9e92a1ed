/*
 * Four bUnit tests render the app's job views in a container built by
 * ViewTestSupport.CreateContext. The services each view calls into are either real implementations
 * or Fake<T> proxies, which answer only the members named in their dictionaries and return
 * defaults otherwise. Each test registers its services first and renders a MudDialogProvider
 * wherever a dialog opens. It then drives the UI by finding and clicking elements in the rendered
 * markup. Finally it asserts on what the fakes recorded or on the markup.
 */
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;
using ElneNia.SoltaRo.WebApp.UI.Common.Model;
using ElneNia.SoltaRo.WebApp.UI.JobEditor;
using ElneNia.SoltaRo.WebApp.UI.Monitor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Notification;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

public class RunViewTests
{
    /// <summary>
    /// The job tree's Run command opens the run dialog on the chosen job, whose runtime jobs are
    /// listed for picking; Run is refused by the app's licence provider (no licence here) and
    /// nothing is queued.
    /// </summary>
    [Fact]
    public async Task TreeRunCommand_OpensTheRunDialog_AndRunIsRefusedWithoutALicence()
    {
        // The context sets bUnit's wait timeout to 30 s, so every WaitForAssertion below retries
        // for up to that long.
        await using var ctx = ViewTestSupport.CreateContext();
        var errors = new List<Exception>();
        var queued = new List<JobInfoConfiguration>();
        // This scoped registration comes after CreateContext's UserNotifyService, so resolving
        // IUserNotifyService returns this fake. The fake records every exception passed to
        // ShowError.
        ctx.Services.AddScoped(_ => Fake<IUserNotifyService>.Create(new() { ["ShowError"] = a => { errors.Add((Exception)a[0]); return null; } }));
        // Both factories read the IRepositoryStorageService that CreateContext points at a new
        // temp folder, so the provider looks for its licence there.
        ctx.Services.AddSingleton<IServerLicenseProvider>(p => new OnPremServerLicenseProvider(
            new MachineHashServiceFactoryWithRepository(p.GetRequiredService<IRepositoryStorageService>()),
            new LicenseStorageServiceFactoryWithRepository(p.GetRequiredService<IRepositoryStorageService>())));
        // Records every configuration handed to the queue, so the test can assert that nothing was
        // enqueued.
        ctx.Services.AddSingleton(Fake<IPendingJobQueue>.Create(new() { ["EnqueueJobInfo"] = a => { queued.Add((JobInfoConfiguration)a[0]); return null; } }));
        var job = new JobModelRw(new SaveJobModelRw { Id = "j1", Name = "Board Pack" }, new List<string>());
        // The job lookup returns the j1 job, and the navigation hierarchy is answered empty.
        ctx.Services.AddSingleton(Fake<IJobDatabaseServiceRw>.Create(new()
        {
            ["GetJobsByIdNameOrPath"] = _ => new List<IProjectModelRw> { job },
            ["GetNavigationHierarchy"] = _ => new List<NavigationModelRw>()
        }));
        // One runtime job named "#1 North"; the test later waits for this name to appear in the
        // run dialog.
        var creator = Fake<IRuntimeJobCreatorV5>.Create(new() { ["CreateRuntimeJobs"] = _ => Task.FromResult(new List<RuntimeJobV5> { new("#1 North", new(), new()) }) });
        ctx.Services.AddSingleton(Fake<IRuntimeJobCreatorFactory>.Create(new() { ["CreateInstance"] = _ => creator }));
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create(new() { ["GetSettings"] = _ => new CommonSettings() }));
        // The configuration takes its name from argument 0 and its invocation method from argument
        // 2 of the CreateJobInfo call.
        ctx.Services.AddSingleton(Fake<IJobInfoFactory>.Create(new() { ["CreateJobInfo"] = a => new JobInfoConfiguration("c1", "ws1", (string)a[0], (InvocationMethodEnum)a[2]) }));
        ctx.Services.AddSingleton(Fake<IUserSession>.Create(new() { ["GetUserWorkspaces"] = _ => new List<WorkspaceSettings> { new() } }));
        // Fake<T> needs a compile-time type, so these services are built through reflection.
        // Passing null for the answers gives an empty dictionary, so every member of these
        // services returns its default.
        foreach (var type in new[] { typeof(IDebugSettingsService), typeof(IUserEditContributionProjectService), typeof(IUserEditJobService), typeof(IDataCollectionRepositoryService) })
            ctx.Services.AddSingleton(type, typeof(Fake<>).MakeGenericType(type).GetMethod("Create")!.Invoke(null, new object[] { null })!);
        ctx.Services.AddScoped<ClipboardService>();

        // Dialogs opened through IDialogService render inside this provider, so their buttons are
        // found in dialogs.Markup rather than in the menu's markup.
        var dialogs = ctx.Render<MudDialogProvider>();
        var menu = ctx.Render<JobTreeContextMenu>();
        var node = new NavigationViewModel(new NavigationModelRw(new SaveJobModelRw { Id = "j1", Name = "Board Pack" }));
        // The command's task is not awaited; the test drives the dialog while the command is still
        // running.
        _ = menu.InvokeAsync(() => menu.Instance.HandleCommand(JobTreeContextMenu.kRun, new List<NavigationViewModel> { node }, null));

        dialogs.WaitForAssertion(() => Assert.Contains("#1 North", dialogs.Markup));
        // Single throws while no enabled Next button exists, or while more than one does. The
        // retry absorbs this until exactly one enabled Next button is there.
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent == "Next" && !b.HasAttribute("disabled")).Click());
        dialogs.FindAll("button").Single(b => b.TextContent == "Run").Click();

        // Exactly one error must have reached ShowError, and its message must start with the
        // refusal text.
        Assert.StartsWith("Unable to run job", Assert.Single(errors).Message);
        Assert.Empty(queued);
        // The dialog is still open after the refusal.
        Assert.Contains("Run Jobs", dialogs.Markup);
    }

    /// <summary>
    /// Run Tests with Verbose and Trace Logging ticked queues the chosen job's test run with both.
    /// </summary>
    [Fact]
    public async Task RunTestsDialog_QueuesTheTestRunWithTheTickedLogging()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        // EnqueueJobInfo may be called off the renderer's thread, so the result is awaited through
        // this source. TrySetResult keeps the first configuration and ignores any later calls.
        var queued = new TaskCompletionSource<JobInfoConfiguration>();
        ctx.Services.AddSingleton(ViewTestSupport.Licensed());
        // The lambda returns TrySetResult's bool as the call's answer.
        ctx.Services.AddSingleton(Fake<IPendingJobQueue>.Create(new() { ["EnqueueJobInfo"] = a => queued.TrySetResult((JobInfoConfiguration)a[0]) }));
        var job = new JobModelRw(new SaveJobModelRw { Id = "j1", Name = "Board Pack" }, new List<string>());
        ctx.Services.AddSingleton(Fake<IJobDatabaseServiceRw>.Create(new()
        {
            ["GetJobsByIdNameOrPath"] = _ => new List<IProjectModelRw> { job },
            ["GetNavigationHierarchy"] = _ => new List<NavigationModelRw> { new(new SaveJobModelRw { Id = "j1", Name = "Board Pack" }) }
        }));
        var creator = Fake<IRuntimeJobCreatorV5>.Create(new() { ["CreateRuntimeJobs"] = _ => Task.FromResult(new List<RuntimeJobV5> { new("#1 North", new(), new()) }) });
        ctx.Services.AddSingleton(Fake<IRuntimeJobCreatorFactory>.Create(new() { ["CreateInstance"] = _ => creator }));
        ctx.Services.AddSingleton(Fake<IJobInfoFactory>.Create(new() { ["CreateJobInfo"] = a => new JobInfoConfiguration("c1", "ws1", (string)a[0], (InvocationMethodEnum)a[2]) }));

        var dialogs = ctx.Render<MudDialogProvider>();
        // The dialog is opened on the renderer's dispatcher and its task is discarded, since the
        // test works the dialog through its markup.
        _ = dialogs.InvokeAsync(() => ctx.Services.GetRequiredService<IDialogService>().ShowAsync<ElneNia.SoltaRo.WebApp.UI.Dialogs.RunTestsDialog>("Run Tests"));
        // The first checkbox input is ticked once it has rendered; the hierarchy holds only the j1
        // job.
        dialogs.WaitForAssertion(() => dialogs.Find("input.k-checkbox").Change(true));
        dialogs.Find("#verboselogging").Change(true);
        dialogs.Find("#tracelogging").Change(true);
        dialogs.FindAll("button").Single(b => b.TextContent == "Run").Click();

        // The dialog queues the run off the renderer's thread after it has closed.
        var run = await queued.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // Compares all three flags as one tuple, so a failure shows which of them differ.
        Assert.Equal((true, true, true), (run.QATestMode, run.VerboseLogging, run.TraceLogging));
    }

    /// <summary>
    /// The Running Jobs tab lists the monitor's jobs with the status their runner last sent.
    /// </summary>
    [Fact]
    public async Task RunningView_ListsTheMonitorsJobs_WithTheirStatus()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var running = new RunningJobViewModel("ws1", "e1", "Board Pack");
        // Progress 33 goes with the "1 of 3" status text. The view must show the Status string
        // exactly as it was sent.
        running.Update(new RemoteJobInfoState { Name = "Board Pack", Status = "Running - 1 of 3 tasks completed", Progress = 33 });
        var jobs = new System.Collections.ObjectModel.ObservableCollection<RunningJobViewModel> { running };
        // Fake matches on MethodInfo.Name, and a property's getter is named get_JobList.
        ctx.Services.AddSingleton(Fake<IJobExecutionMonitor>.Create(new() { ["get_JobList"] = _ => jobs }));
        ctx.Services.AddSingleton(Fake<IWorkspaceRepositoryService>.Create(new() { ["GetAllWorkspaceSettings"] = _ => new List<WorkspaceSettings>() }));
        // These fakes have no answers, so their calls return null or a value type's default.
        ctx.Services.AddSingleton(Fake<ILoadBalancerRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IServerLicenseProvider>.Create());
        ctx.Services.AddSingleton(Fake<IDebugSettingsService>.Create());

        // The assertions run straight after this render, with no wait, so the list must be in the
        // first render's markup.
        var cut = ctx.Render<ActivityRunningView>();

        Assert.Contains("Board Pack", cut.Markup);
        Assert.Contains("Running - 1 of 3 tasks completed", cut.Markup);
    }
    /// <summary>
    /// A finished run, as the job executor writes it and the history commits it, is listed in the
    /// History tab; its details list the runtime job and its log report opens.
    /// </summary>
    [Fact]
    public async Task HistoryView_OpensAFinishedRunsDetails_AndItsLogReport()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        // The binder is set up before the job metadata is serialized into the run's execution
        // database.
        KnownTypesBinder.Initialize(NullLogger.Instance);
        var localDisk = new LocalDiskStorage(new RepoPathService(Directory.CreateTempSubdirectory("cw-views").FullName));
        // This one transient store is shared by the executor below and the history services, so
        // the view reads what the executor wrote.
        var transient = new GlobalTransientStorageProvider(localDisk);
        ctx.Services.AddSingleton<IGlobalTransientStorageProvider>(transient);
        ctx.Services.AddSingleton(Fake<ICustomerEventService>.Create());
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create(new() { ["GetSettings"] = _ => new CommonSettings() }));
        // Real history services are used, so the run passes through the same storage path the view
        // reads from.
        ctx.Services.AddSingleton<IJobHistoryDatabaseRepositoryService, JobHistoryDatabaseRepositoryService>();
        ctx.Services.AddSingleton<IJobHistoryRepositoryService, JobHistoryRepositoryService>();
        ctx.Services.AddSingleton<IUserTransientStorageProvider>(new UserTransientStorageProvider(localDisk, Fake<IUserSession>.Create()));
        ctx.Services.AddSingleton<IUserJobExecutionDatabaseProvider, UserJobExecutionDatabaseProvider>();
        foreach (var type in new[] { typeof(IBaselineService), typeof(IServerLicenseProvider), typeof(IDebugSettingsService), typeof(IJobInfoFactory), typeof(IPendingJobQueue), typeof(Blazored.LocalStorage.ILocalStorageService), typeof(ElneNia.SoltaRo.BusinessLayer.AppServices.Support.ISupportService) })
            ctx.Services.AddSingleton(type, typeof(Fake<>).MakeGenericType(type).GetMethod("Create")!.Invoke(null, new object[] { null })!);

        // The history service is resolved from the same container the view uses, so the view sees
        // this singleton's commits.
        var history = ctx.Services.GetRequiredService<IJobHistoryDatabaseRepositoryService>();
        var run = new JobInfoConfiguration("c1", "ws1", "Board Pack", InvocationMethodEnum.Manual)
        {
            RuntimeJobs = new List<RuntimeJobV5> { new("#1 North", new(), new()) { Name = "Board Pack", JobMetadata = new SerializableMetadataModel() } }
        };
        run.SetUniqueName();
        // The run's execution database is keyed by ExecutionId and created for History storage.
        var database = history.CreateJobExecutionDatabase(run.ExecutionId, JobDatabaseStorageType.History);
        // The log consumer is started before the executor logs through database.GetLogger(). It is
        // ended, and awaited, before the commit, so the log report has entries to show.
        database.BeginLogConsumer();
        var state = new LiveJobInfoState(run.ExecutionId, run.Name, "instance1");
        // The state is marked running with the run's status models before execution, and marked
        // complete after it.
        state.SetRunning(run.GetStatusModels());
        // The executor gets the Licensed provider, so the licence check that refuses the first
        // test's run lets this run through.
        await new JobExecutor(null, null, null, new NullNotificationService(), transient, ViewTestSupport.Licensed(), NullLogger.Instance).ExecuteRuntimeJob(run, state, database, database.GetLogger(), 1);
        state.SetComplete();
        await database.EndLogConsumer();
        // The commit happens after EndLogConsumer and before Dispose; the database is still needed
        // while it is committed.
        history.CommitToHistory(run.ExecutionId, database, JobDatabaseStorageType.History);
        database.Dispose();

        // The provider is rendered first because the Log Report opens as a dialog.
        var dialogs = ctx.Render<MudDialogProvider>();
        var cut = ctx.Render<ActivityHistoryView>(p => p.Add(x => x.GridMode, ActivityHistoryView.HistoryGridModeEnum.History));
        // Clicks the first button whose text contains the run's name, which opens that run's
        // details.
        cut.FindAll("button").First(b => b.TextContent.Contains("Board Pack")).Click();

        // The details load after the click, so the test waits until the runtime job's name
        // appears.
        cut.WaitForAssertion(() => Assert.Contains("#1 North", cut.Markup));
        cut.FindAll("button").First(b => b.TextContent.Contains("Log Report")).Click();
        // The report dialog's title joins the run's name with "Report".
        dialogs.WaitForAssertion(() => Assert.Contains("Board Pack Report", dialogs.Markup));
    }
}
