/*
 * Renders the data-collection design views with bUnit against a real data-collection database,
 * repositories and service stored on a file repository, with fakes for the services the views only
 * call into. CreateContext builds that shared container. Each test then registers what its view
 * still needs and creates a project through IDataCollectionDatabaseServiceRw. It drives the markup
 * by CSS selector and visible text, and checks results by reading the project or the repository
 * back. A service registered after CreateContext is the one resolved, since the last registration
 * wins; that is how tests give ITriggerRoutingService or IContributionAuthenticationService
 * behaviour.
 */
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Notification;
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ProjectStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode.TriggerViews;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

public class DataCollectionDesignTests
{
    /// <summary>
    /// The views' context with the data-collection database, repositories and service on the
    /// test's file repository.
    /// </summary>
    private static BunitContext CreateContext()
    {
        // The start joins the plugins, which sets up the serializer that stores the projects' tasks.
        if (KnownTypesBinder.JsonSettings == null) KnownTypesBinder.Initialize(NullLogger.Instance);
        // The shared view context provides the IRepositoryStorageService that the real
        // repositories below, and the licence test, are built on.
        var ctx = ViewTestSupport.CreateContext();
        ctx.Services.AddSingleton(Fake<ICustomerEventService>.Create());
        // Real implementations from here through the data-collection service, so projects created
        // in a test are really stored and read back.
        ctx.Services.AddSingleton<IDatabaseRepositoryServiceRw, DatabaseRepositoryServiceRw>();
        ctx.Services.AddSingleton<ISourceReportRepositoryService, SourceReportRepositoryService>();
        ctx.Services.AddSingleton<IMessageTemplateRepositoryService, MessageTemplateRepositoryService>();
        ctx.Services.AddSingleton<IDataCollectionDatabaseServiceRw, DataCollectionDatabaseServiceRw>();
        ctx.Services.AddSingleton<IDataCollectionRepositoryService, DataCollectionRepositoryService>();
        ctx.Services.AddSingleton<IDataCollectionService, DataCollectionService>();
        // Contacts, authentication, trigger routing, settings and the user session are bare fakes;
        // a test needing their behaviour registers its own afterwards.
        ctx.Services.AddSingleton(Fake<IContactRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IAuthenticationRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<ITriggerRoutingService>.Create());
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IUserSession>.Create());
        // Registered as the non-generic ILogger for services that take one directly.
        ctx.Services.AddSingleton<ILogger>(NullLogger.Instance);
        return ctx;
    }

    [Fact]
    public async Task CubeExportEditor_ExpandingAServer_ListsThatServersCubes()
    {
        // Two PA servers, no cube chosen yet: the repository finds a server by its name.
        await using var tm1 = await TM1Server.Tm1StandIn.StartAsync(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/TM1Server/model.json")));
        await using var ctx = CreateContext();
        var servers = new[] { "Planning", "Forecast" }.Select(system => new ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections.TM1StoredConnection
            { Id = system, FriendlyName = system, System = system, Enabled = true, Address = "127.0.0.1", Port = tm1.Port, Username = "admin", Password = "apple" }).ToList();
        // GetConnection compares System with its first argument, so a lookup by server name
        // returns the matching connection, or null for an unknown name.
        var datasources = Fake<ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.IDatasourceRepositoryService>.Create(new()
        {
            ["GetConnections"] = _ => servers,
            ["GetConnection"] = a => servers.SingleOrDefault(x => x.System == (string)a[0]),
        });
        ctx.Services.AddSingleton<ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.IDatasourceRepositoryService>(datasources)
            .AddSingleton(Fake<ElneNia.SoltaRo.Web.Common.UI.Notification.IUserNotifyService>.Create())
            .AddSingleton<ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase.ICWHarLoggingFactory>(new ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase.NullHarLoggingFactory());
        // A new, empty bag, as for an export that has never been configured.
        var bag = new ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage.PropertyStorageBag(new ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.SavePropertyStorageBag());
        // The data-model columns and fields give the view a single field, Region, to map.
        var cut = ctx.Render<ElneNia.SoltaRo.Plugin.TM1.Export.ExportTm1CubeView>(p => p.Add(x => x.StorageBag, bag).Add(x => x.DataModelColumns, ["Fields.Region"]).Add(x => x.DataModelFields, ["Region"]));

        // Waits out the view's asynchronous start until there is one tree item per server.
        cut.WaitForState(() => cut.Instance.CubeTreeItems.Count == 2);
        var forecast = cut.Instance.CubeTreeItems.Single(x => x.Id == "Forecast");
        // Runs the expand handler on the renderer's dispatcher, as a click would, which fills the
        // item's Children.
        await cut.InvokeAsync(() => cut.Instance.CubeTreeLoadVirtual(forecast));

        Assert.Equal(["Sales"], forecast.Children.Select(x => x.Id));
    }

    [Fact]
    public async Task DesignedCampaign_KeepsItsOptionsExportAndTriggers_AfterSaving()
    {
        await using var ctx = CreateContext();
        var raised = new List<ITriggerStateInfo>();
        // Replaces the routing fake from CreateContext and records each trigger state it is asked
        // to route, so the end of the test can hand that state to the export's triggers.
        ctx.Services.AddSingleton(Fake<ITriggerRoutingService>.Create(new() { ["Trigger"] = a => { raised.Add((ITriggerStateInfo)a[0]); return null; } }));
        var db = ctx.Services.GetRequiredService<IDataCollectionDatabaseServiceRw>();
        // Create returns the new project's id; GetJob is cast to the read-write model that the
        // views and assertions use.
        var id = db.Create(DatabaseModelTypeEnumRw.File, "Budget 2027");
        var project = (DataCollectionProjectModelRw)db.GetJob(id);
        // The dialog provider is rendered first, so trigger editors that open as dialogs appear in
        // its markup.
        var dialogs = ctx.Render<MudDialogProvider>();

        // Ticking approvals sets the option on this same project instance, which is the one saved
        // later.
        ctx.Render<ProjectConfigurationView>(p => p.Add(x => x.CollectionProject, project))
            .Find(".require-approvals input").Change(true);

        // The export becomes one of the project's automation tasks and is the task the editor
        // below works on.
        var export = project.CreateExportTask("Budget export");
        var cut = ctx.Render<ProjectExportEditorView>(p => p.Add(x => x.CollectionProject, project).Add(x => x.AutomationTask, export));
        // Triggers are added from the menu in this order, which fixes their indexes 0 to 3 for the
        // pencils and the assertions below.
        foreach (var kind in new[] { "Schedule Trigger", "Webhook Trigger", "Form Status Change Trigger", "Project Status Change Trigger" })
            cut.FindAll("li.k-menu-item").First(x => x.TextContent.Trim() == kind).Click();

        // Each trigger's pencil opens its editor as a dialog.
        cut.FindAll("i.fa-pencil")[2].ParentElement!.Click();
        // Index 2 is the form-status trigger: Submitted is ticked and its dialog closed.
        dialogs.WaitForElements(".multi-select-enum-item").First(x => x.TextContent.Contains("Submitted")).QuerySelector("input")!.Change(true);
        dialogs.FindAll("button").First(x => x.TextContent.Trim() == "Close").Click();
        // Index 0 is the schedule trigger; the time typed into its range is what SingleRunTime
        // must hold after saving.
        cut.FindAll("i.fa-pencil")[0].ParentElement!.Click();
        dialogs.WaitForElements("button").First(x => x.TextContent.Contains("Recurring Schedule")).Click();
        dialogs.Find(".schedule-range input").Change("2027-01-15T09:00");
        dialogs.FindAll("button").First(x => x.TextContent.Trim() == "Close").Click();

        // Index 3 is the project-status trigger; its dialog is not closed before the save.
        cut.FindAll("i.fa-pencil")[3].ParentElement!.Click();
        dialogs.WaitForElements("label").First(x => x.TextContent.Contains("Project is Started")).QuerySelector("input")!.Change(true);

        // Reading back by id checks what was stored, not just the in-memory instance the views
        // edited.
        db.SaveJob(project);
        var saved = (DataCollectionProjectModelRw)db.GetJob(id);

        Assert.True(saved.Options.RequireApprovals);
        // The count takes in both the tasks every new project is created with and the added
        // export.
        Assert.Equal(7, saved.AutomationTasks.Count);
        // The built-in notifications start with the default templates' text.
        var invitation = (NotificationAction)saved.AutomationTasks.Single(x => x.Name == "contributor_invitation").ActionModel;
        // The subject is read from the email distributor's storage bag; the empty fallback would
        // show that no template text had been applied.
        Assert.Equal("You are invited to contribute", invitation.DistributorMetadata.GetStorageBag(EmailDistributor.DistributorID).GetProperty("EmailSubject", ""));
        var triggers = saved.AutomationTasks.Single(x => x.Name == "Budget export").Triggers;
        // The triggers keep the order in which they were added in the editor.
        var schedule = Assert.IsType<ScheduleTrigger>(triggers[0]);
        Assert.Equal(ScheduleTypeEnum.SingleOccurrence, schedule.ScheduleType);
        Assert.Equal(new DateTime(2027, 1, 15, 9, 0, 0), schedule.SingleRunTime);
        Assert.IsType<WebHookTrigger>(triggers[1]);
        Assert.Equal(FormStatusChangeTypeEnum.Submitted, Assert.Single(Assert.IsType<FormStatusTrigger>(triggers[2]).StatusChangeTypes));
        Assert.Equal(ProjectStatusTypeEnum.ProjectStarted, Assert.Single(Assert.IsType<ProjectStatusTrigger>(triggers[3]).StatusChangeTypes));
        // It fires when the dashboard starts the project.
        ctx.Services.GetRequiredService<IDataCollectionService>().SetProjectStatus(id, ProjectStatusTypeEnum.Started, "owner");
        // SetProjectStatus must have routed exactly one state to the fake, and the saved export
        // must answer that state with a non-null result.
        Assert.NotNull(saved.AutomationTasks.Single(x => x.Name == "Budget export").CheckTriggers(id, Assert.Single(raised), null, NullLogger.Instance));
    }

    [Fact]
    public async Task UploadedForms_AreListedAtOnce()
    {
        await using var ctx = CreateContext();
        // No contribution users and a bare contact fake are enough for the forms view to render.
        ctx.Services.AddSingleton(Fake<IContributionAuthenticationService>.Create(new() { ["GetContributionUsers"] = _ => new List<ContributionContactUser>() }));
        ctx.Services.AddSingleton(Fake<IContactService>.Create());
        var db = ctx.Services.GetRequiredService<IDataCollectionDatabaseServiceRw>();
        var project = (DataCollectionProjectModelRw)db.GetJob(db.Create(DatabaseModelTypeEnumRw.File, "Budget 2027"));
        // An empty workbook is saved as xlsx into memory to be uploaded.
        var book = new MemoryStream();
        new Aspose.Cells.Workbook().Save(book, Aspose.Cells.SaveFormat.Xlsx);

        var cut = ctx.Render<ProjectFormsView>(p => p.Add(x => x.CollectionProject, project));
        // Uploaded through the view's first InputFile, under the file name Sales East.xlsx.
        cut.FindComponents<InputFile>()[0].UploadFiles(InputFileContent.CreateFromBinary(book.ToArray(), "Sales East.xlsx"));

        // The form must appear under its name without the extension, with no reload of the view.
        cut.WaitForAssertion(() => Assert.Contains("Sales East", cut.Find(".contributor-tree-list").TextContent));
        // They can be selected together (the list was empty when the view opened).
        Assert.False(cut.Find(".header-select-all input").HasAttribute("disabled"));
    }

    [Fact]
    public async Task GenerateForms_RunWithNoFormChosen_LeavesGenerateFormsEnabled()
    {
        await using var ctx = CreateContext();
        ctx.Services.AddSingleton(Fake<IContributionAuthenticationService>.Create(new() { ["GetContributionUsers"] = _ => new List<ContributionContactUser>() }));
        ctx.Services.AddSingleton(Fake<IContactService>.Create());
        // The generation dialog closed with Run and no form chosen: no job is queued and its id is empty.
        var result = DialogResult.Ok(new RunProjectsDialog.CompleteEventArgs { Success = true, ExecutionId = "" });
        // The dialog fake returns that result at once, and the dialog service fake returns this
        // dialog for any ShowAsync call.
        var dialog = Fake<IDialogReference>.Create(new() { ["get_Result"] = _ => Task.FromResult<DialogResult?>(result) });
        ctx.Services.AddSingleton(Fake<IDialogService>.Create(new() { ["ShowAsync"] = _ => Task.FromResult(dialog) }));
        var db = ctx.Services.GetRequiredService<IDataCollectionDatabaseServiceRw>();
        var project = (DataCollectionProjectModelRw)db.GetJob(db.Create(DatabaseModelTypeEnumRw.File, "Budget 2027"));

        var cut = ctx.Render<ProjectFormsView>(p => p.Add(x => x.CollectionProject, project));
        // The click runs the generation flow, which receives the empty execution id.
        cut.Find("button[title='Regenerate Input Forms']").Click();
        // No run completes for an empty id, so Generate Forms would stay disabled for good.
        Assert.False(cut.Find("button[title='Regenerate Input Forms']").HasAttribute("disabled"));
    }

    [Fact]
    public async Task FormAssignments_FromTheAddressBook_AreSavedWithTheForm()
    {
        await using var ctx = CreateContext();
        // The real contact repository and service replace the fakes, so contacts created here are
        // the ones the forms view offers.
        ctx.Services.AddSingleton<IContactRepositoryService, ContactRepositoryService>();
        ctx.Services.AddSingleton<IContactService, ContactService>();
        // Resolved lazily, so the contribution users are read from the real contact repository and
        // include the contacts saved below.
        ctx.Services.AddSingleton(sp => Fake<IContributionAuthenticationService>.Create(new() { ["GetContributionUsers"] = _ => sp.GetRequiredService<IContactRepositoryService>().GetContributionContacts() }));
        var contacts = ctx.Services.GetRequiredService<IContactService>();
        // The first contact is only a contributor and the second only an approver. Each is saved,
        // and its id is kept in that order at indexes 0 and 1.
        var ids = new[] { "Ann", "Bob" }.Select(name =>
        {
            var contact = contacts.GetContact(contacts.Create(name));
            contact.SetEmail(name.ToLower() + "@example.com");
            contact.SetContributor(name == "Ann");
            contact.SetApprover(name == "Bob");
            contacts.SaveContact(contact);
            return contact.Id;
        }).ToList();
        var db = ctx.Services.GetRequiredService<IDataCollectionDatabaseServiceRw>();
        var project = (DataCollectionProjectModelRw)db.GetJob(db.Create(DatabaseModelTypeEnumRw.File, "Budget 2027"));
        project.Options.RequireApprovals = true;
        var book = new MemoryStream();
        new Aspose.Cells.Workbook().Save(book, Aspose.Cells.SaveFormat.Xlsx);
        // Adds the workbook as the project's input form before the view renders, so there is
        // exactly one form to assign.
        ctx.Services.GetRequiredService<IDataCollectionService>().RefreshInputForm(project.Id, null, "Sales East.xlsx", book);

        var cut = ctx.Render<ProjectFormsView>(p => p.Add(x => x.CollectionProject, project));
        // The first contact's name is typed into the contributor combobox.
        cut.Find(".contributor-tree-list .k-combobox input").Change("Ann");
        // The approver multiselect is given the value 1; afterwards the stored form must hold the
        // second contact's id.
        cut.Find(".contributor-tree-list select.k-multiselect").Change(new ChangeEventArgs { Value = new[] { "1" } });

        // Read from the repository with no explicit save, so the view's changes must already have
        // stored the assignments.
        var form = Assert.Single(ctx.Services.GetRequiredService<IDataCollectionRepositoryService>().GetInputForms(project.Id));
        Assert.Equal(ids[0], form.ContactId);
        Assert.Equal([ids[1]], form.ApproverIds);
    }

    [Fact]
    public async Task NotificationWorkflowEvents_AreTheStatusesTheFormsRaise()
    {
        await using var ctx = CreateContext();
        // The notification editor also needs distributors, variables and debug settings; only the
        // distributors are a fake.
        ctx.Services.AddSingleton(Fake<IDistributorRepositoryService>.Create());
        ctx.Services.AddSingleton<IVariableService, VariableService>();
        ctx.Services.AddSingleton<IDebugSettingsService>(new OnPremDebugSettingsService());
        var db = ctx.Services.GetRequiredService<IDataCollectionDatabaseServiceRw>();
        var id = db.Create(DatabaseModelTypeEnumRw.File, "Budget 2027");
        var project = (DataCollectionProjectModelRw)db.GetJob(id);
        // approver_workflow is one of the built-in tasks the new project already has.
        var task = project.AutomationTasks.Single(x => x.Name == "approver_workflow");
        // The edit item ties the editor to this project's job in the data-collection database and
        // its repository.
        var edit = new JobEditItem(JobTypeEnum.Ixrovex, id, null, db, ctx.Services.GetRequiredService<IDatabaseRepositoryServiceRw>(), NullLogger.Instance);
        var cut = ctx.Render<ProjectNotificationSlimEditorView>(p => p.Add(x => x.JobEditItem, edit).Add(x => x.CollectionProject, project).Add(x => x.AutomationTask, task));

        // The built-in approver workflow waits for Approved; the editor shows it, and a tick on
        // Submitted makes a submitted form send the notification.
        Assert.True(cut.FindAll("label").First(x => x.TextContent.Trim() == "Approved").QuerySelector("input")!.HasAttribute("checked"));
        // Ticking Submitted adds that status to the task's trigger, without any save.
        cut.FindAll("label").First(x => x.TextContent.Trim() == "Submitted").QuerySelector("input")!.Change(true);
        // A Submitted state for this project must now make the task return a non-null result.
        Assert.NotNull(task.CheckTriggers(id, new FormStatusTriggerStateInfo(id, "f1", FormStatusChangeTypeEnum.Submitted, "c1"), null, NullLogger.Instance));

        // The contributor workflow starts with Submitted (also named AwaitingApproval): untick it and a submission no longer sends.
        var contributor = project.AutomationTasks.Single(x => x.Name == "contributor_workflow");
        // Re-rendering with another task reuses the same editor component, which then shows
        // contributor_workflow.
        cut.Render(p => p.Add(x => x.AutomationTask, contributor));
        cut.FindAll("label").First(x => x.TextContent.Trim() == "Submitted").QuerySelector("input")!.Change(false);
        // The box must read unchecked before the trigger itself is checked.
        Assert.False(cut.FindAll("label").First(x => x.TextContent.Trim() == "Submitted").QuerySelector("input")!.HasAttribute("checked"));
        // For the same Submitted state, CheckTriggers must now return null.
        Assert.Null(contributor.CheckTriggers(id, new FormStatusTriggerStateInfo(id, "f1", FormStatusChangeTypeEnum.Submitted, "c1"), null, NullLogger.Instance));
    }

    [Fact]
    public async Task RunProjects_WithoutALicence_IsRefusedAndQueuesNothing()
    {
        await using var ctx = CreateContext();
        // The real on-prem licence provider, reading the test's repository; this test writes no
        // licence there.
        ctx.Services.AddSingleton<IServerLicenseProvider>(sp => new OnPremServerLicenseProvider(
            new MachineHashServiceFactoryWithRepository(sp.GetRequiredService<IRepositoryStorageService>()),
            new LicenseStorageServiceFactoryWithRepository(sp.GetRequiredService<IRepositoryStorageService>())));
        // Counts EnqueueJobInfo calls, so the assertion can show that nothing was queued.
        var queued = 0;
        ctx.Services.AddSingleton(Fake<IPendingJobQueue>.Create(new() { ["EnqueueJobInfo"] = _ => queued++ }));
        ctx.Services.AddSingleton(Fake<IJobInfoFactory>.Create());
        // The job creator would hand back one runtime job, so there is work that could be queued.
        var creator = Fake<IRuntimeJobCreatorV5>.Create(new() { ["CreateRuntimeJobs"] = _ => Task.FromResult(new List<RuntimeJobV5> { new("Budget 2027", new(), new()) }) });
        ctx.Services.AddSingleton(Fake<IRuntimeJobCreatorFactory>.Create(new() { ["CreateInstance"] = _ => creator }));
        var db = ctx.Services.GetRequiredService<IDataCollectionDatabaseServiceRw>();
        var project = (DataCollectionProjectModelRw)db.GetJob(db.Create(DatabaseModelTypeEnumRw.File, "Budget 2027"));

        var dialogs = ctx.Render<MudDialogProvider>();
        // Opened through the real dialog service, so the dialog renders inside the provider.
        await dialogs.InvokeAsync(() => ctx.Services.GetRequiredService<IDialogService>().ShowAsync<RunProjectsDialog>("Run",
            new DialogParameters { ["CollectionProject"] = project }));
        // Run becomes clickable only after the dialog has loaded, so the test waits for that.
        dialogs.WaitForAssertion(() => Assert.False(dialogs.FindAll("button").First(x => x.TextContent.Trim() == "Run").HasAttribute("disabled")));
        dialogs.FindAll("button").First(x => x.TextContent.Trim() == "Run").Click();

        // The refusal appears inside the dialog, the queue count stays 0, and the dialog is still
        // rendered.
        dialogs.WaitForAssertion(() => Assert.Contains("Unable to run job", dialogs.Markup));
        Assert.Equal(0, queued);
        Assert.NotEmpty(dialogs.FindAll(".run-project-dialog"));
    }

    [Fact]
    public async Task CopiedFolder_HoldsACopyOfItsCampaign()
    {
        await using var ctx = CreateContext();
        var db = ctx.Services.GetRequiredService<IDataCollectionDatabaseServiceRw>();
        // Create returns each id; the job is made inside the folder.
        var folder = db.Create(DatabaseModelTypeEnumRw.Folder, "2027");
        var id = db.Create(DatabaseModelTypeEnumRw.Job, "Budget", folder);

        // The campaign list's Copy and Paste of a folder.
        db.Move(folder, null, true);

        // Single proves exactly one other job exists, and that job is the copy.
        var copy = Assert.Single(db.GetJobs(), x => x.Id != id);
        // Equal task counts show that the copied campaign carries the original's automation tasks.
        Assert.Equal(((DataCollectionProjectModelRw)db.GetJob(id)).AutomationTasks.Count, ((DataCollectionProjectModelRw)copy).AutomationTasks.Count);
    }
}
