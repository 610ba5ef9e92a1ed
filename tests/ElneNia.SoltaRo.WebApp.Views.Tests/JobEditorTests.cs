/*
 * Drives the jobs tab with bUnit. The jobs tab renders a tree, opens a job in its own tab and runs
 * the tree's commands, while the job database, edit, repository and distributor services are the
 * app's real ones and the rest are fakes. Each test first calls CreateContext, which also
 * registers a notify fake. That fake answers prompts from a title-keyed table and collects shown
 * errors in _errors, which each test asserts empty. After the UI saves, ReadBack lists jobs
 * through a fresh repository instance, so only what reached storage is checked. A test replaces a
 * registration by adding another after CreateContext, since the container resolves the last one
 * registered.
 */
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders.Discovery;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;
using ElneNia.SoltaRo.WebApp.UI.Common.Model;
using ElneNia.SoltaRo.WebApp.UI.JobEditor;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.BuiltIn;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.Dialogs;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Test;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// The jobs tab (JobsTabview): its tree, the job it opens in a tab (JobView) and the tree's
/// commands, with the app's job database, edit and repository services on a fresh folder.
/// Prompts are answered by their title; an error shown to the user fails the test.
/// </summary>
public class JobEditorTests
{
    /// <summary>
    /// Upper bound for each WaitForAssertion: the editor renders from asynchronous work, so a step
    /// is retried until it passes or this time runs out.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Filled by the ShowError fake with each message's text. xUnit builds a new class instance per
    /// test, so the list starts empty for every test.
    /// </summary>
    private readonly List<string> _errors = new();

    /// <summary>
    /// Builds the render context with every service JobsTabview and JobView resolve. Tests must
    /// call it before rendering, and may add overriding registrations afterwards as long as they do
    /// so before the service is first resolved.
    /// </summary>
    private BunitContext CreateContext()
    {
        var ctx = ViewTestSupport.CreateContext();
        // Prompt replies keyed by the prompt's title, the fake's first argument: clicking New Job
        // gets "Board Pack", which then shows in the tree. A prompt with any other title throws
        // KeyNotFoundException inside the fake, so a new prompt in the UI needs an entry here.
        var answers = new Dictionary<string, string> { ["New Job"] = "Board Pack", ["New Folder"] = "Packs", ["Add Parameter"] = "Region" };
        // The keys are member names on the faked interface. Every confirmation is answered yes,
        // and each error's first argument is recorded as text so a failing assertion can print it.
        ctx.Services.AddSingleton(Fake<IUserNotifyService>.Create(new()
        {
            ["ShowPrompt"] = a => Task.FromResult(answers[(string)a[0]]),
            ["ShowConfirm"] = _ => Task.FromResult(true),
            ["ShowError"] = a => { _errors.Add(a[0]?.ToString()); return null; },
        }));
        ctx.Services.AddLogging();
        // Bound separately from AddLogging, which only registers the generic ILogger<T>, for
        // services that take the non-generic ILogger.
        ctx.Services.AddSingleton<ILogger>(NullLogger.Instance);
        // From here the repository, job database, both edit services and the source report service
        // are the app's own classes. Clicks in the tree and editor therefore go through the same
        // saving code the app uses.
        ctx.Services.AddScoped<IDatabaseRepositoryServiceRw, DatabaseRepositoryServiceRw>();
        ctx.Services.AddScoped<IJobDatabaseServiceRw, JobDatabaseServiceRw>();
        ctx.Services.AddScoped<IGlobalEditJobService, OnPremGlobalEditJobService>();
        ctx.Services.AddScoped<IUserEditJobService, UserEditJobService>();
        ctx.Services.AddScoped<ISourceReportService, SourceReportService>();
        ctx.Services.AddSingleton<IAuditCustomerUserSessionActivityService, NullAuditCustomerUserSessionActivityService>();
        ctx.Services.AddScoped<ClipboardService>();
        // Reports no workspaces for the user, so nothing workspace-specific is offered in the tab.
        ctx.Services.AddSingleton(Fake<IUserSession>.Create(new() { ["GetUserWorkspaces"] = _ => new List<WorkspaceSettings>() }));
        // The event hub's messages come straight back, as the app's broker hands them on.
        OnMessageReceivedEventHandler received = null;
        // The fake captures the handler the service subscribes through the event's add accessor.
        // IssueMessage then calls it with the same arguments via DynamicInvoke, so a message is
        // delivered before IssueMessage's task completes. Only the last subscribed handler is
        // kept, because each add overwrites the captured one.
        ctx.Services.AddSingleton<ICustomerEventService>(new OnPremCustomerEventService(Fake<IEventService>.Create(new()
        {
            ["add_OnMessageReceived"] = a => received = (OnMessageReceivedEventHandler)a[0],
            ["IssueMessage"] = a => { received?.DynamicInvoke(a); return Task.CompletedTask; },
        })));
        // The services from here on are bare fakes with no member configured, except the real
        // VariableService and DistributorRepositoryService and the contact list below.
        ctx.Services.AddSingleton(Fake<ISourceReportRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IRuntimeJobCreatorFactory>.Create());
        ctx.Services.AddSingleton(Fake<IUserScopedPluginServiceProviderHostRw>.Create());
        ctx.Services.AddSingleton(Fake<IUserScopedPluginServiceProviderHost>.Create());
        ctx.Services.AddSingleton(Fake<IDebugSettingsService>.Create());
        ctx.Services.AddSingleton(Fake<IJobInfoFactory>.Create());
        ctx.Services.AddSingleton(Fake<IPendingJobQueue>.Create());
        ctx.Services.AddSingleton(Fake<IRemoteExecutionRunnerFactory>.Create());
        ctx.Services.AddSingleton(Fake<IRemoteJobRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IUserJobExecutionDatabaseProvider>.Create());
        ctx.Services.AddSingleton(Fake<IReportParametersDiscoveryService>.Create());
        ctx.Services.AddSingleton<IVariableService, VariableService>();
        // The contact list is empty, so distribution editing finds no contacts to offer.
        ctx.Services.AddSingleton(Fake<IContactService>.Create(new() { ["GetContacts"] = _ => new List<ContactModel>() }));
        ctx.Services.AddSingleton(Fake<IDataCollectionRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IDatasourceRepositoryService>.Create());
        ctx.Services.AddSingleton<IDistributorRepositoryService, DistributorRepositoryService>();
        ctx.Services.AddSingleton(Fake<IMessageTemplateRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IUserTransientStorageProvider>.Create());
        ctx.Services.AddSingleton(Fake<IUserEditContributionProjectService>.Create());
        // As the plugin start does, once the app's assemblies are loaded.
        KnownTypesBinder.Initialize(NullLogger.Instance);
        return ctx;
    }

    /// <summary>The jobs as a second session reads them back from the repository.</summary>
    private static List<JobModelRw> ReadBack(BunitContext ctx)
    {
        // A second repository on the same workspace locator and storage service, with its own
        // event service fake. It shares no in-memory state with the instances the UI used, so only
        // what was written to storage comes back.
        var repository = new DatabaseRepositoryServiceRw(ctx.Services.GetRequiredService<IWorkspaceLocator>(),
            ctx.Services.GetRequiredService<IRepositoryStorageService>(), null, Fake<ICustomerEventService>.Create());
        // The Cast throws InvalidCastException if any stored job is not a JobModelRw.
        return new JobDatabaseServiceRw(repository, Fake<ISourceReportRepositoryService>.Create()).GetJobs().Cast<JobModelRw>().ToList();
    }

    /// <summary>
    /// Creates a job from the tree, opens it, adds a parameter through the stepper and saves, then
    /// checks storage holds exactly that job with that parameter.
    /// </summary>
    [Fact]
    public async Task NewJob_OpensInItsTab_AndItsParameterIsSaved()
    {
        await using var ctx = CreateContext();
        var cut = ctx.Render<JobsTabview>();

        // The New Job prompt is answered "Board Pack" by the table in CreateContext.
        cut.FindAll("button").First(b => b.TextContent.Contains("New Job")).Click();
        cut.WaitForAssertion(() => Assert.Contains("Board Pack", cut.Find(".job-tree-container").TextContent), Wait);

        // The Edit button on the job's tree row opens JobView in a tab. The report step's "Report
        // Selection" heading proves the editor opened.
        cut.Find(".tree-report-link button[title=Edit]").Click();
        cut.WaitForAssertion(() => Assert.Contains("Report Selection", cut.Find(".jobs-content-container").TextContent), Wait);

        // The click sits inside WaitForAssertion because First throws until the menu item exists,
        // and a throw makes the step retry.
        cut.WaitForAssertion(() => cut.FindAll(".job-menu-item").First(x => x.TextContent.Contains("Parameters")).Click(), Wait);
        // Only the visible stepper editor lacks the hidden class. The Add Parameter prompt is
        // answered "Region".
        cut.WaitForAssertion(() => cut.FindAll(".job-stepper-editor:not(.hidden) button").First(b => b.TextContent.Contains("Add Parameter")).Click(), Wait);
        cut.WaitForAssertion(() => Assert.Contains("Region", cut.Find(".job-stepper-editor:not(.hidden)").TextContent), Wait);
        // The save button is enabled only once the editor sees a change, so clicking before this
        // passes would do nothing.
        cut.WaitForAssertion(() => Assert.False(cut.Find("button.job-save").HasAttribute("disabled")), Wait);
        cut.Find("button.job-save").Click();

        // Errors are checked before the readback, each one separated by a dashed line in the
        // failure message.
        Assert.True(_errors.Count == 0, string.Join("\n---\n", _errors));
        // Retried until the save has reached storage: one job, its name, and a parameter named
        // Region.
        cut.WaitForAssertion(() =>
        {
            var job = Assert.Single(ReadBack(ctx));
            Assert.Equal("Board Pack", job.Name);
            Assert.Contains(job.GetJobParameters(), p => p.Name == "Region");
        }, Wait);
    }

    /// <summary>
    /// Opens the parameter's drawer, submits it as the drawer's Save &amp; Close would with
    /// collation on, and checks the stored parameter is collated.
    /// </summary>
    [Fact]
    public async Task ParameterEditedInItsDrawer_OnePagePerItemWithCollate_IsSavedCollated()
    {
        await using var ctx = CreateContext();
        // Captures the SideBarOptions the editor passes when it opens a drawer. The pencil click
        // below sets it, and its SaveCallback is then called directly.
        SideBarOptions drawer = null;
        ctx.Services.GetRequiredService<ISideBarService>().OnShowSideBar += o => drawer = o;
        var cut = ctx.Render<JobsTabview>();
        cut.FindAll("button").First(b => b.TextContent.Contains("New Job")).Click();
        cut.WaitForAssertion(() => cut.Find(".tree-report-link button[title=Edit]").Click(), Wait);
        cut.WaitForAssertion(() => cut.FindAll(".job-menu-item").First(x => x.TextContent.Contains("Parameters")).Click(), Wait);
        cut.WaitForAssertion(() => cut.FindAll(".job-stepper-editor:not(.hidden) button").First(b => b.TextContent.Contains("Add Parameter")).Click(), Wait);
        cut.WaitForAssertion(() => cut.Find(".job-stepper-editor:not(.hidden) button:has(.fa-pencil)").Click(), Wait);

        // The drawer's Save & Close hands its dialog, set to "One page per item" with "Group & collate" ticked.
        await cut.InvokeAsync(() => drawer.SaveCallback(new EditParametersViewDialog { SelectedReplicationType = Plugin.Common.Application.Database.SaveModelRW.Types.ReplicationModeType.Page, CollateWorksheets = true }));
        // Saving is retried until the button exists and takes the click.
        cut.WaitForAssertion(() => cut.Find("button.job-save").Click(), Wait);

        Assert.True(_errors.Count == 0, string.Join("\n---\n", _errors));
        // Single throws if the Region parameter is missing or duplicated, and the assertion
        // retries until the saved job reads back collated.
        cut.WaitForAssertion(() => Assert.True(Assert.Single(ReadBack(ctx)).GetJobParameters().Single(p => p.Name == "Region").CollateWorksheets), Wait);
    }

    /// <summary>
    /// Runs the tree's commands on a job made before rendering: copy into a folder, export, delete,
    /// then import the exported file. Each step is checked against storage.
    /// </summary>
    [Fact]
    public async Task TreeCommands_CopyPaste_Delete_ExportAndImportJobs()
    {
        await using var ctx = CreateContext();
        // The file exporter module is mocked, and its save call is accepted for any arguments. The
        // export's bytes are later read from the recorded call.
        var exporter = ctx.JSInterop.SetupModule("./_content/ElneNia.SoltaRo.Web.Common/fileExporter.js");
        exporter.SetupVoid("save", _ => true);
        var database = ctx.Services.GetRequiredService<IJobDatabaseServiceRw>();
        // The job and folder are created through the database before rendering, so the tree shows
        // both on its first render.
        var jobId = database.Create(DatabaseModelTypeEnumRw.Job, "Board Pack");
        var folderId = database.Create(DatabaseModelTypeEnumRw.Folder, "Packs");
        var cut = ctx.Render<JobsTabview>();
        // Flattens the tree one level, top nodes plus their direct Items, and returns the node
        // with the id. A node nested deeper is not found and First throws.
        NavigationViewModel Node(string id) => cut.Instance.TreeHierarchy.SelectMany(x => new[] { x }.Concat(x.Items ?? new())).First(x => x.Id == id);
        // Sets the tree's selection as a click would, then runs the command on the renderer's
        // dispatcher so its state changes are rendered.
        async Task Select(string id, Func<Task> command)
        {
            cut.Instance.TreeSelection = new List<object> { Node(id) };
            await cut.InvokeAsync(command);
        }

        // After pasting onto the folder, Single passes only if exactly one stored job has an id
        // other than the original, namely the copy.
        await Select(jobId, cut.Instance.InvokeCopy);
        await Select(folderId, cut.Instance.InvokePaste);
        Assert.Single(ReadBack(ctx), j => j.Id != jobId);

        await cut.InvokeAsync(() => cut.Instance.JobTreeContextMenuRef.HandleCommand("export", new List<NavigationViewModel> { Node(jobId) }, null));
        // The third argument of the save call is the exported file's content. VerifyInvoke throws
        // if save was never called.
        var zip = (byte[])exporter.VerifyInvoke("save").Arguments[2];

        // The delete confirmation is answered yes by the CreateContext fake.
        await Select(jobId, cut.Instance.InvokeDelete);
        Assert.DoesNotContain(ReadBack(ctx), j => j.Id == jobId);

        // Import runs with an empty selection, and the component opens its file picker through a
        // JS call carrying an ElementReference.
        await cut.InvokeAsync(() => cut.Instance.JobTreeContextMenuRef.HandleCommand("import", new List<NavigationViewModel>(), null));
        // The file picker opens through a function that the app's script defines.
        var click = ctx.JSInterop.Invocations.Last(x => x.Arguments.Any(a => a is ElementReference)).Identifier;
        // Five directories up from the test's output folder to the web app project's script. The
        // assertion checks that the function name the component called is defined there, since the
        // JS mock would accept any name.
        var script = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "ElneNia.SoltaRo.WebApp", "wwwroot", "js", "soltaro.js");
        Assert.Contains($"window.{click} = function", File.ReadAllText(script));
        // Feeds the previously exported zip to the InputFile the import opened.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(zip, "SoltaRo_Jobs_Export.zip"));
        // The pasted copy and the imported job both carry the original's name, and the original is
        // gone, so two are expected.
        cut.WaitForAssertion(() => Assert.Equal(2, ReadBack(ctx).Count(j => j.Name == "Board Pack")), Wait);
        Assert.True(_errors.Count == 0, string.Join("\n---\n", _errors));
    }

    /// <summary>
    /// Opens and edits a job through the user edit service, then deletes it while the close prompt
    /// is declined. Both the stored job and the open edit must remain.
    /// </summary>
    [Fact]
    public async Task Delete_OfAnOpenJobWithUnsavedChanges_DeclinedAtTheClosePrompt_KeepsTheJob()
    {
        await using var ctx = CreateContext();
        // The user answers No when asked to close the edited job.
        ctx.Services.AddSingleton(Fake<IUserNotifyService>.Create(new()
        {
            ["ShowConfirm"] = a => Task.FromResult((string)a[0] != "Close"),
            ["ShowError"] = a => { _errors.Add(a[0]?.ToString()); return null; },
        }));
        // The notify fake added above replaces the CreateContext one, since the last registration
        // wins. It answers no only to a confirmation titled "Close" and has no ShowPrompt.
        var jobId = ctx.Services.GetRequiredService<IJobDatabaseServiceRw>().Create(DatabaseModelTypeEnumRw.Job, "Board Pack");
        var edits = ctx.Services.GetRequiredService<IUserEditJobService>();
        // OpenJob adds the edit to the service's JobEditItems, which is what the delete has to
        // close first.
        var edit = await edits.OpenJob(jobId);
        ((JobModelRw)edit.Job).AddJobParameter("Region");
        // The parameter was added straight to the model, not through the UI, so dirtiness is
        // recomputed explicitly before asserting it.
        edit.CheckIsDirty();
        Assert.True(edit.IsDirty);

        // With closing declined, Delete must leave both the stored job and its open edit alone, as
        // the next assertions check.
        await edits.Delete("Board Pack", jobId);

        Assert.Contains(ReadBack(ctx), j => j.Id == jobId);
        Assert.Contains(edit, edits.JobEditItems);
        Assert.True(_errors.Count == 0, string.Join("\n---\n", _errors));
    }

    /// <summary>
    /// Adds a report picked from the built-in provider's one uploaded workbook, sets its sheet
    /// suppression to Automatic in the option's drawer, saves, and checks the stored worksheet
    /// metadata.
    /// </summary>
    [Fact]
    public async Task Report_AddedFromTheProvider_ItsSuppressionOptionIsSaved()
    {
        await using var ctx = CreateContext();
        // The app's report store and plugin host, with the Native plugin's own report provider
        // configured in the workspace's report store, holding one workbook.
        ctx.Services.AddScoped<ISourceReportRepositoryService, SourceReportRepositoryService>();
        // The real plugin host, so CreateReportProvider below builds the built-in provider from
        // its settings.
        ctx.Services.AddScoped<IUserScopedPluginServiceProviderHostRw, UserScopedPluginServiceProviderHostRw>();
        ctx.Services.AddSingleton(Fake<ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase.ICWHarLoggingFactory>.Create());
        ctx.Services.AddSingleton(Fake<ElneNia.SoltaRo.Plugin.Common.Application.Office365.IOffice365ServiceFactory>.Create());
        // The file the user picks in the report dialog.
        List<ReportFile> picked = null;
        // Any ShowAsync returns a reference whose Result is an Ok carrying the picked files. The
        // args object is built inside the lambda when Result is read, so picked holds the files
        // assigned after this registration.
        ctx.Services.AddSingleton(Fake<IDialogService>.Create(new()
        {
            ["ShowAsync"] = _ => Task.FromResult(Fake<IDialogReference>.Create(new() { ["get_Result"] = _ => Task.FromResult(DialogResult.Ok(
                new SelectReportDialog.CompleteEventArgs { Success = true, ReportFiles = picked })) })),
        }));
        // The plugins as the start registers them (once per process).
        typeof(Program).GetMethod("InitializePlugins", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null);
        // Enabled provider settings with a display name for its root.
        var settings = new BuiltInReportProviderSettings { Enabled = true, RootDisplayName = "Drive" };
        // Stored in the report repository so the editor's report dialog lists this provider.
        ctx.Services.GetRequiredService<ISourceReportRepositoryService>().SetSourceReportProviderSettings(settings);
        var provider = ctx.Services.GetRequiredService<IUserScopedPluginServiceProviderHostRw>().CreateReportProvider(settings);
        using (var book = new MemoryStream())
        {
            // An empty workbook saved as xlsm into memory. The position is reset to 0 so the
            // upload reads from the start, not from the end where Save left it.
            new Aspose.Cells.Workbook().Save(book, Aspose.Cells.SaveFormat.Xlsm);
            book.Position = 0;
            await provider.UploadFile(null, "Pack.xlsm", book);
        }
        // The provider's file list, now holding the uploaded workbook, is what the dialog fake
        // hands back.
        picked = await provider.GetFiles();
        SideBarOptions opened = null;
        // Captures the options of the next drawer opened, here the Sheet Suppression editor.
        ctx.Services.GetRequiredService<ISideBarService>().OnShowSideBar += options => opened = options;
        var cut = ctx.Render<JobsTabview>();
        cut.FindAll("button").First(b => b.TextContent.Contains("New Job")).Click();
        cut.WaitForAssertion(() => cut.Find(".tree-report-link button[title=Edit]").Click(), Wait);

        // Add a Report opens the dialog, which the IDialogService fake completes at once with the
        // picked files.
        cut.WaitForAssertion(() => cut.FindAll("button[title='Add a Report']").First().Click(), Wait);
        var reports = cut.FindComponent<ReportsView>();
        cut.WaitForAssertion(() => Assert.Single(reports.Instance.ReportTreeData), Wait);
        // Selects the first child of the single report node in the tree, then re-renders so the
        // options panel shows that item's settings.
        reports.Instance.SelectedTreeItems = new List<TreeViewModel> { ((TreeReportViewModel)reports.Instance.ReportTreeData[0]).Items[0] };
        await reports.InvokeAsync(() => reports.Render());
        cut.FindAll(".option-row").First(x => x.TextContent.Contains("Sheet Suppression")).QuerySelector(".value-text")!.Click();
        // The drawer's component is rendered on its own from the captured type and parameters, as
        // the sidebar host would render it.
        var dialog = ctx.Render<DynamicComponent>(p => p.Add(x => x.Type, opened.ComponentType).Add(x => x.Parameters, opened.Parameters));
        // Picks the input whose position equals Automatic's value in SuppressionOptionsEnum, which
        // relies on the inputs following the enum's order.
        dialog.FindAll("input").ElementAt((int)SuppressionOptionsEnum.Automatic).Click();
        // Running the drawer's close callback applies the choice to the job and makes the editor
        // dirty.
        await cut.InvokeAsync(opened.CloseCallback);

        cut.WaitForAssertion(() => Assert.False(cut.Find("button.job-save").HasAttribute("disabled")), Wait);
        cut.Find("button.job-save").Click();
        Assert.True(_errors.Count == 0, string.Join("\n---\n", _errors));
        cut.WaitForAssertion(() =>
        {
            var report = Assert.Single(Assert.Single(ReadBack(ctx)).Reports);
            // Exactly one job with exactly one report, whose first worksheet's suppression
            // metadata must now be Automatic.
            Assert.Equal(SuppressionOptionsEnum.Automatic, report.Worksheets.First().GetMetadata<WorksheetSuppressionMetadata>().Mode);
        }, Wait);
    }

    /// <summary>
    /// Renders the Slack preview for a post carrying only a channel field and one image, and checks
    /// the channel is shown.
    /// </summary>
    [Fact]
    public async Task SlackPreview_OfAPostWithAnImageAndNoText_IsShown()
    {
        await using var ctx = CreateContext();
        // One three-byte image stream and no message text, the case the preview must still render.
        var details = new DistributionDetails("Slack")
        {
            DistributorFields = new() { ["Channel"] = "#board" },
            ImageStreams = new() { ["chart1"] = new MemoryStream(new byte[] { 1, 2, 3 }) },
        };
        var cut = ctx.Render<SlackPreview>(p => p.Add(x => x.Details, details));
        Assert.Contains("#board", cut.Find(".distribution-field").TextContent);
    }
}
