/*
 * Drives the data collection run mode through its real views and services: bUnit renders the
 * Blazor components, and a file-backed repository in a new temporary folder keeps projects, forms,
 * locks and contacts. AddDataCollection builds that store with one project, p1, and the other
 * helpers build on it. AddAddressBook, AddSalesForm, AddNotificationSending and RenderDashboard
 * register into the same context, so they must run before the component that needs them first
 * renders. No licence is ever stored, so the steps a licensed app would take are done by the tests
 * themselves: evaluating automation triggers, running their actions, or setting a view's lock
 * field. Two tests start or build the real on-prem app over a fresh install folder and then check
 * the files it leaves.
 */
using System.Collections.ObjectModel;
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.WebApp.UI.AddressBook;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ManualTrigger;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode;
using AdaptiveApi;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Plugin;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.AccessRules;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Notification;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Export;
using ElneNia.SoltaRo.Plugin.Native.Export;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.GlobalVariables;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput.Model;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// Data collection run mode: the contributor's web input and the address book, rendered with the
/// app's own repositories on a fresh folder.
/// </summary>
public class DataCollectionRunTests
{
    /// <summary>
    /// A contributor whose session is contact c1 sees only their own form and the running job
    /// footer, then tries to edit without a Contribution licence.
    /// </summary>
    [Fact]
    public async Task Contributor_OpensTheFormFromTheirList_AndIsStoppedByTheLicence()
    {
        // The bUnit context is disposed asynchronously at the end, so every service and component
        // rendered in it goes with it.
        await using var ctx = ViewTestSupport.CreateContext();
        // Also registers the data collection repository and service over a new temporary folder,
        // so nothing from another test is visible here.
        var services = AddDataCollection(ctx);
        // Both factories read the same temporary store, and no licence is written to it, so this
        // provider never grants a Contribution licence here.
        var licenses = new OnPremServerLicenseProvider(new MachineHashServiceFactoryWithRepository(services.Storage), new LicenseStorageServiceFactoryWithRepository(services.Storage));
        ctx.Services.AddSingleton<IServerLicenseProvider>(licenses);
        // An empty list of workspace providers and no second dependency: the only thing this
        // service can act on is the licence check.
        ctx.Services.AddSingleton<IContributionAuthenticationService>(new ContributionAuthenticationService(
            Fake<IWorkspaceServiceScopeProvider>.Create(new() { ["GetWorkspaceServiceProviders"] = _ => new List<IServiceProvider>() }), null, licenses));
        // The stub is keyed by the member's runtime name, so get_ContributionContactId is the
        // getter of ContributionContactId; c1 owns Sales but not Costs.
        ctx.Services.AddSingleton(Fake<IUserSession>.Create(new() { ["get_ContributionContactId"] = _ => "c1", ["get_UserName"] = _ => "ann" }));
        ctx.Services.AddSingleton(Fake<IAuthenticationRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create());
        // Supplies the footer's text: with name Budget, status Running and progress 40, it must
        // read "Budget: Running (40%)".
        var running = new RunningJobViewModel("ws1", "e1", "Budget") { Status = "Running", Progress = 40 };
        ctx.Services.AddSingleton(Fake<IJobExecutionMonitor>.Create(new() { ["get_JobList"] = _ => new ObservableCollection<RunningJobViewModel> { running } }));

        // The form is kept so its Id can be used after the refused edit to show that nothing
        // changed it.
        var form = new InputForm("Sales.xlsx", "c1");
        services.Repository.SetProject(new Project { Id = "p1" });
        services.Repository.SetInputForm("p1", form, true);
        // Costs belongs to c2, so it must not appear in c1's list; this checks that the list is
        // filtered by contact.
        services.Repository.SetInputForm("p1", new InputForm("Costs.xlsx", "c2"), true);
        // The project must be Started for the form to be offered for editing in the list.
        services.Service.SetProjectStatus("p1", ProjectStatusTypeEnum.Started, "owner");

        var cut = ctx.Render<DataCollectionAppView>();
        Assert.DoesNotContain("Costs", cut.Markup);
        Assert.Contains("Budget: Running (40%)", cut.Find(".footer").TextContent);
        // First matching button only; the click goes through the view's licence check before any
        // lock is taken.
        cut.FindAll("button").First(b => b.TextContent.Contains("Edit Form")).Click();

        // No licence, no form: the view shows the refusal, and the form stays unlocked and untouched.
        Assert.Contains("A Contribution license is required.", cut.Find("pre.error_report").TextContent);
        // A lock for another contact can still be taken, which proves the refused edit left no
        // lock of its own behind.
        Assert.NotNull(services.Service.LockForm("p1", form.Id, "c2"));
        // The stored form, read back fresh, is still Not Started: the refusal never changed its
        // status.
        Assert.True(services.Repository.GetInputForm("p1", form.Id).IsNotStarted);
    }

    /// <summary>
    /// The dashboard's status counts and its Contributor Invitations command, which queues a manual
    /// trigger rather than sending mail itself.
    /// </summary>
    [Fact]
    public async Task Dashboard_FollowsTheForms_AndSendsContributorInvitations()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        // RenderDashboard's trigger routing stub appends every trigger here instead of running it,
        // so the test can inspect what was queued.
        var triggers = new List<ITriggerStateInfo>();
        var (cut, dialogs, edit) = RenderDashboard(ctx, triggers);
        // RenderDashboard submits Sales and leaves Costs untouched, so each status count is one.
        Assert.Contains("Submitted (1)", cut.Markup);
        Assert.Contains("Not Started (1)", cut.Markup);

        // The count of 2 is the two forms' contributors, c1 and c2; the confirmation must name the
        // same number.
        cut.FindAll("li").First(x => x.TextContent.Contains("Contributor Invitations (2)")).Click();
        // The dialog opens asynchronously, so the assertion is retried until the markup holds the
        // text.
        dialogs.WaitForAssertion(() => Assert.Contains("send invitations to 2 contributor(s)", dialogs.Markup));
        // The last Yes button, in case more than one dialog is in the provider's markup.
        dialogs.FindAll("button").Last(b => b.TextContent.Contains("Yes")).Click();

        // The invitation task is queued for the routing service, which runs it once the licence allows.
        var manual = Assert.IsType<ManualTriggerStateInfo>(Assert.Single(triggers));
        // The task is read from the JobEditItem the dashboard opened, so it is the same model
        // whose trigger was queued.
        var task = edit.GetJob<DataCollectionProjectModelRw>().AutomationTasks.Single(x => x.Name == "contributor_invitation");
        // A non-null context means the invitation task accepts this manual trigger for p1, which
        // is what lets the routing service run it.
        Assert.NotNull(task.CheckTriggers("p1", manual, null, NullLogger.Instance));
    }

    /// <summary>
    /// Runs the built-in contributor invitation action directly and records each address handed to
    /// the distributor.
    /// </summary>
    [Fact]
    public async Task ContributorInvitation_OnceRun_GoesToEachFormsContributor()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var services = AddDataCollection(ctx);
        var sentTo = new List<string>();
        // CreateDistributor's second argument is the action's property storage; its "email" bag
        // holds the recipient, which is recorded before a distributor that does nothing is
        // returned.
        ctx.Services.AddSingleton(Fake<IUserScopedPluginServiceProviderHostRw>.Create(new() { ["CreateDistributor"] = a =>
        {
            sentTo.Add(((PropertyStorage)a[1]).GetStorageBag("email").GetProperty("EmailTo", ""));
            return Fake<IDistributor>.Create(new() { ["Distribute"] = _ => Task.CompletedTask });
        } }));
        ctx.Services.AddSingleton(Fake<IUserTransientStorageProvider>.Create());
        // The real variable and debug settings services are used because the notification action
        // resolves them from the service provider while it runs.
        ctx.Services.AddSingleton<IVariableService, VariableService>();
        ctx.Services.AddSingleton<IDebugSettingsService>(new OnPremDebugSettingsService());
        ctx.Services.AddSingleton(Fake<IGlobalVariableRepositoryService>.Create(new() { ["GetGlobalVariables"] = _ => new List<GlobalVariableItem>() }));
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create(new() { ["GetSettings"] = _ => new CommonSettings() }));
        // Contacts go into the same store and workspace as the forms, so the action finds each
        // form's contributor address by contact Id.
        var contacts = new ContactRepositoryService(services.Workspace, services.Storage, new NullAuditService(), new NullCustomerEventService());
        foreach (var id in new[] { "c1", "c2" })
            contacts.SetContact(new SaveContactModel { Id = id, Name = id, DataCollectionContact = { IsContributor = true, Email = id + "@example.com" } });
        // CreateDefaults adds the project's built-in automation tasks, among them
        // contributor_invitation, using templates from the same store.
        services.Project.CreateDefaults(new MessageTemplateRepositoryService(services.Workspace, services.Storage, new NullCustomerEventService(), new NullAuditService()));
        services.Repository.SetProject(new Project { Id = "p1" });
        services.Repository.SetInputForm("p1", new InputForm("Sales.xlsx", "c1"), true);
        services.Repository.SetInputForm("p1", new InputForm("Costs.xlsx", "c2"), true);

        // As the routing service runs the dashboard's invitation once the licence allows it.
        var task = services.Project.AutomationTasks.Single(x => x.Name == "contributor_invitation");
        // The context CheckTriggers returns for a manual trigger is what ExecuteAction needs; a
        // null here would make the action call fail.
        var context = task.CheckTriggers("p1", new ManualTriggerStateInfo("p1", task.Id, "owner"), null, NullLogger.Instance);
        await task.ActionModel.ExecuteAction(context, ctx.Services, NullLogger.Instance);

        // Sorted so the assertion does not depend on the order the forms are visited; one address
        // per form's contributor, none repeated.
        Assert.Equal(["c1@example.com", "c2@example.com"], sentTo.Order());
    }

    /// <summary>
    /// The built-in contributor workflow task, run after an approver rejects a form, must carry the
    /// approver's comment into the e-mail text.
    /// </summary>
    [Fact]
    public async Task ContributorWorkflow_OnARejection_SendsTheApproversComment()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var services = AddDataCollection(ctx);
        var sent = new List<string>();
        ctx.Services.AddSingleton(Fake<IUserScopedPluginServiceProviderHostRw>.Create(new() { ["CreateDistributor"] = a =>
        {
            // The stored message is read when the distributor is created, and the tokenizer call
            // below turns it into the text that would be sent.
            var message = ((PropertyStorage)a[1]).GetStorageBag("email").GetProperty("EmailMessage", "");
            // The test records the tokenized text and returns null: only what the replacer makes
            // of the message is checked.
            return Fake<IDistributor>.Create(new() { ["ExecuteTokenizer"] = t => { sent.Add(((ITokenReplacer)t[0]).TokenizeText(message)); return null; },
                ["Distribute"] = _ => Task.CompletedTask });
        } }));
        ctx.Services.AddSingleton(Fake<IUserTransientStorageProvider>.Create());
        ctx.Services.AddSingleton<IVariableService, VariableService>();
        ctx.Services.AddSingleton<IDebugSettingsService>(new OnPremDebugSettingsService());
        ctx.Services.AddSingleton(Fake<IGlobalVariableRepositoryService>.Create(new() { ["GetGlobalVariables"] = _ => new List<GlobalVariableItem>() }));
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create(new() { ["GetSettings"] = _ => new CommonSettings() }));
        new ContactRepositoryService(services.Workspace, services.Storage, new NullAuditService(), new NullCustomerEventService())
            .SetContact(new SaveContactModel { Id = "c1", Name = "c1", DataCollectionContact = { IsContributor = true, Email = "c1@example.com" } });
        services.Project.CreateDefaults(new MessageTemplateRepositoryService(services.Workspace, services.Storage, new NullCustomerEventService(), new NullAuditService()));
        // The task is taken after CreateDefaults, and its e-mail bag is then edited so its message
        // is just the workflow comment.
        var task = services.Project.AutomationTasks.Single(x => x.Name == "contributor_workflow");
        ((NotificationAction)task.ActionModel).DistributorMetadata.GetStorageBag(EmailDistributor.DistributorID)
            .SetProperty("EmailMessage", "{\"VariableType\":\"VariableCodeContribution\",\"FieldName\":\"WORKFLOW_MESSAGE\"}");
        services.Repository.SetProject(new Project { Id = "p1" });
        // a1 must be an approver of the form, or RejectForm has no approver to act as.
        var form = new InputForm("Sales.xlsx", "c1") { ApproverIds = { "a1" } };
        // The form is given a system refresh entry before it is stored and moved through submit
        // and reject.
        form.RecordSystemRefresh("f1", new());
        services.Repository.SetInputForm("p1", form, true);
        // Submit comes first; the rejection below then moves the form back with the comment
        // "Please fix B2".
        services.Service.SubmitForm("c1", "p1", form.Id, "c1", "done");
        services.Service.RejectForm("a1", "p1", form.Id, "a1", "Please fix B2");

        // As the routing service runs the task for the rejection the service raised.
        var context = task.CheckTriggers("p1", new FormStatusTriggerStateInfo("p1", form.Id, FormStatusChangeTypeEnum.Rejected, "a1"), null, NullLogger.Instance);
        await task.ActionModel.ExecuteAction(context, ctx.Services, NullLogger.Instance);

        // Exactly one tokenized message, equal to the comment, so the variable resolved to the
        // latest workflow message and nothing else was sent.
        Assert.Equal(["Please fix B2"], sent);
    }

    /// <summary>
    /// An export task made as the designer makes it writes the approved form's data, with the
    /// contributor's changed value, to an xlsx file.
    /// </summary>
    [Fact]
    public async Task Export_OnceRun_WritesTheApprovedFormsDataToItsFile()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var services = AddDataCollection(ctx);
        // Only the file export id yields a real ExportFileService; any other export type gets
        // null, so the action must ask for exactly that id.
        ctx.Services.AddSingleton(Fake<IUserScopedPluginServiceProviderHostRw>.Create(new() { ["CreateExportProvider"] = a => (string)a[0] == ExportFileService.ExportId ? new ExportFileService() : null }));
        // Budget form with approver a1; its single input cell is B2, whose row key is North.
        var form = AddSalesForm(services, ["a1"]);
        // Single() holds because AddSalesForm's workbook has one input cell; its original value is
        // 10.
        var north = form.GetDataFrameItems().SystemFrame.CellValues.Single();
        // The change is built from the input cell's own form, cell and tuple, so it lands on B2
        // with the new value 15; no comments are passed.
        services.Service.RecordContributorFormChanges("p1", form.Id, "c1", [new() { FormName = north.FormName, CellName = north.CellName, Tuple = north.Tuple, OriginalValue = north.OriginalValue, ModifiedValue = "15" }], []);
        services.Service.SubmitForm("c1", "p1", form.Id, "c1", "done");
        // Only an approved form's data is expected in the export, so the form goes through submit
        // and approval first.
        services.Service.ApproveForm("a1", "p1", form.Id, "a1", "ok");

        // The export as the designer makes it, run as the dashboard's Run Export has it run.
        var task = services.Project.CreateExportTask("Sales export");
        // CreateExportTask gives the task an ExportAction; the cast fails if it ever gives another
        // action type.
        var export = (ExportAction)task.ActionModel;
        (export.DataModelName, export.ExportType) = ("Sales", ExportFileService.ExportId);
        // A new temporary folder each run, so a file from an earlier run can never satisfy the
        // assertions.
        var target = Path.Combine(Directory.CreateTempSubdirectory("cw-export").FullName, "sales.xlsx");
        export.ExportMetadata.GetStorageBag(ExportFileService.ExportId).SetProperty("Filename", target);
        // A manual trigger by the owner, as the dashboard's Run Export raises it.
        var context = task.CheckTriggers("p1", new ManualTriggerStateInfo("p1", task.Id, "owner"), null, NullLogger.Instance);
        await task.ActionModel.ExecuteAction(context, ctx.Services, NullLogger.Instance);

        // The workbook is read back from disk, so the checks are on what the export wrote and not
        // on its in-memory model.
        var cells = new Aspose.Cells.Workbook(target).Worksheets[0].Cells;
        // Row 0 holds the column headers and row 1 the form's only data row; MaxDataColumn is the
        // last zero-based column index, so with three columns it is 2 and the range is 0 to 2.
        var row = Enumerable.Range(0, cells.MaxDataColumn + 1).ToDictionary(c => cells[0, c].StringValue, c => cells[1, c].StringValue);
        // North comes from column A, 15 is the contributor's change (not the original 10), and
        // Budget is the form's name without its extension.
        Assert.Equal(("North", "15", "Budget"), (row["Fields.Region"], row["Data.NewValue"], row["Form.Name"]));
    }

    /// <summary>
    /// A workbook distributed to a project's own destination becomes an input form of that project,
    /// named after the output file.
    /// </summary>
    [Fact]
    public async Task UpdateForms_TheRunsWorkbook_BecomesTheProjectsForm()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var services = AddDataCollection(ctx);
        // The real distributor repository, over the same store, for the plugin host to look up the
        // project's destination settings in.
        ctx.Services.AddSingleton<IDistributorRepositoryService>(new DistributorRepositoryService(services.Storage, new NullAuditService()));
        var file = new MemoryStream();
        // An empty workbook is enough: only the file's arrival as a form is checked, not its
        // contents.
        new Aspose.Cells.Workbook().Save(file, Aspose.Cells.SaveFormat.Xlsx);

        // As the job runner distributes a data collection run: to the project's own destination.
        var host = new PluginServiceProviderHostRw(ctx.Services, NullLogger.Instance);
        // The project's distribution job must have exactly one destination type; its metadata
        // carries the destination's settings.
        using var distributor = host.CreateDistributor(services.Project.DistributionJob.DestinationTypes.Single(), services.Project.DistributionJob.DistributorMetadata);
        // The first three arguments are left null; the one SendFile carries the workbook under its
        // output name.
        await distributor.Distribute(null, null, null, [new SendFile { OutputFileName = "Sales East.xlsx", SourceStream = file }], NullLogger.Instance, CancellationToken.None);

        // The store holds one form for p1 afterwards, and its name is the output file's name
        // without ".xlsx".
        Assert.Equal("Sales East", Assert.Single(services.Repository.GetInputForms("p1")).FormNameWithoutExtension);
    }

    /// <summary>
    /// The contributor types into the form's input cell and submits; the value must reach the
    /// project's data model.
    /// </summary>
    [Fact]
    public async Task Contributor_FillsTheFormsInputCell_AndSubmitsIt()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var services = AddDataCollection(ctx);
        ctx.Services.AddSingleton(Fake<IUserSession>.Create(new() { ["get_ContributionContactId"] = _ => "c1" }));
        // No approvers are needed, only contributor c1, because the test stops at submission.
        var form = AddSalesForm(services, []);

        // The form as ContributionView opens it for its contributor once the licence allows.
        using var streams = new ElneNia.Utils.Service.StreamFactory();
        // The workbook is loaded from the form's stored input file, as named by its system frame,
        // the same way the view would load it.
        var book = new XlBook(ElneNia.SoltaRo.Plugin.Common.Utils.AsposeUtils.LoadFromStream(
            services.Repository.GetInputFormFileStream("p1", form.Id, form.GetDataFrameItems().SystemFrame.InputFileId, streams)));
        // Each recalculation writes the book's cell changes and comments to the store; without
        // this handler the edit would never reach the form.
        book.OnRecalculate += () => services.Service.RecordContributorFormChanges("p1", form.Id, "c1", book.GetCellModifications(), book.GetCellComments());
        var cut = ctx.Render<BookView>(p => p.Add(x => x.Book, book).Add(x => x.EditingPermitted, true).Add(x => x.UserType, OwnerTypeEnum.Contributor));
        // Single() also checks that the view marks exactly one input cell, which is B2.
        cut.FindAll(".dc-input-cell").Single().Click();
        // Changing the edit box to 15 triggers the recalculation and so the handler above.
        cut.Find(".dc-edit-cell input").Change("15");

        // The dialog provider must be rendered before the Submit click, or the confirmation dialog
        // has no host to appear in.
        var dialogs = ctx.Render<MudDialogProvider>();
        // Reloaded because recording the changes updated the stored form; the sidebar must be
        // given that version.
        form = services.Repository.GetInputForm("p1", form.Id);
        var sidebar = ctx.Render<BookSidebar>(p => p.Add(x => x.Book, book).Add(x => x.InputForm, form).Add(x => x.ProjectId, "p1").Add(x => x.FormId, form.Id)
            .Add(x => x.UserType, OwnerTypeEnum.Contributor).Add(x => x.ViewOptions, new ContributionViewOptions()).Add(x => x.DataFrameItems, form.GetDataFrameItems()));
        // TextContent is compared exactly, so only a button labelled just Submit is clicked.
        sidebar.FindAll("button").First(b => b.TextContent == "Submit").Click();
        dialogs.FindAll("button").Last(b => b.TextContent.Contains("Yes")).Click();

        Assert.True(services.Repository.GetInputForm("p1", form.Id).IsSubmitted);
        // The data model row holds the decimal 15 in Data.NewValue, so the typed text was stored
        // as a number.
        Assert.Equal(15m, services.Service.GetDataModelData("p1", "Sales", true).Rows.Cast<System.Data.DataRow>().Single()["Data.NewValue"]);
    }

    /// <summary>
    /// An approver rejects a submitted form with a comment; the form returns to its contributor and
    /// its history shows the rejection, comment and approver.
    /// </summary>
    [Fact]
    public async Task Approver_RejectsTheSubmittedForm_WithAComment_AndTheHistoryShowsIt()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var services = AddDataCollection(ctx);
        // The session's contact is a1, so the sidebar acts as the approver named on the form.
        ctx.Services.AddSingleton(Fake<IUserSession>.Create(new() { ["get_ContributionContactId"] = _ => "a1" }));
        // The name Bob is what the history must show, which proves the entry is resolved through
        // the contact list and not printed as the Id a1.
        new ContactRepositoryService(services.Workspace, services.Storage, new NullAuditService(), new NullCustomerEventService())
            .SetContact(new SaveContactModel { Id = "a1", Name = "Bob", DataCollectionContact = { IsApprover = true, Email = "a1@example.com" } });
        var form = AddSalesForm(services, ["a1"]);
        // The form must be submitted before an approver can reject it.
        services.Service.SubmitForm("c1", "p1", form.Id, "c1", "done");

        // The approver's form as ContributionView opens it once the licence allows.
        form = services.Repository.GetInputForm("p1", form.Id);
        using var streams = new ElneNia.Utils.Service.StreamFactory();
        var book = new XlBook(ElneNia.SoltaRo.Plugin.Common.Utils.AsposeUtils.LoadFromStream(
            services.Repository.GetInputFormFileStream("p1", form.Id, form.GetDataFrameItems().SystemFrame.InputFileId, streams)));
        var dialogs = ctx.Render<MudDialogProvider>();
        var sidebar = ctx.Render<BookSidebar>(p => p.Add(x => x.Book, book).Add(x => x.InputForm, form).Add(x => x.ProjectId, "p1").Add(x => x.FormId, form.Id)
            .Add(x => x.UserType, OwnerTypeEnum.Approver).Add(x => x.ViewOptions, new ContributionViewOptions()).Add(x => x.DataFrameItems, form.GetDataFrameItems()));
        // The comment is typed first; Reject sends whatever the message box holds when it is
        // clicked.
        sidebar.Find(".submit-message textarea").Change("Please fix B2");
        sidebar.FindAll("button").First(b => b.TextContent == "Reject").Click();
        dialogs.FindAll("button").Last(b => b.TextContent.Contains("Yes")).Click();

        form = services.Repository.GetInputForm("p1", form.Id);
        Assert.True(form.IsRejected);
        // After a rejection the form is back with its contributor, so they can edit it again.
        Assert.True(form.BelongsToContributor);
        // The sidebar keeps the form it was given, so it is rendered again with the reloaded form
        // and frame items before its history is read.
        sidebar.Render(p => p.Add(x => x.InputForm, form).Add(x => x.DataFrameItems, form.GetDataFrameItems()));
        // Single() checks that exactly one approver entry is in the history, the rejection.
        var rejected = sidebar.FindAll(".frame-entry-approver").Single();
        Assert.Contains("Rejected", rejected.TextContent);
        Assert.Contains("Please fix B2", rejected.TextContent);
        Assert.Contains("Bob", rejected.TextContent);
    }

    /// <summary>
    /// A ContributionView releases the lock it holds only once; reloading it again must not release
    /// a lock the approver has taken since.
    /// </summary>
    [Fact]
    public async Task FormView_ReleasesItsLockOnce_AndNotTheApproversLockTakenSince()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var services = AddDataCollection(ctx);
        var licenses = new OnPremServerLicenseProvider(new MachineHashServiceFactoryWithRepository(services.Storage), new LicenseStorageServiceFactoryWithRepository(services.Storage));
        ctx.Services.AddSingleton<IContributionAuthenticationService>(new ContributionAuthenticationService(
            Fake<IWorkspaceServiceScopeProvider>.Create(new() { ["GetWorkspaceServiceProviders"] = _ => new List<IServiceProvider>() }), null, licenses));
        ctx.Services.AddSingleton(Fake<IUserSession>.Create(new() { ["get_ContributionContactId"] = _ => "c1" }));
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create());
        // Two approvers, so the second one can probe whether the first one's lock still holds.
        var form = new InputForm("Sales.xlsx", "c1") { ApproverIds = { "a1", "a2" } };
        form.RecordSystemRefresh("f1", new());
        services.Repository.SetProject(new Project { Id = "p1" });
        services.Repository.SetInputForm("p1", form, true);
        var options = new ContributionViewOptions();
        // CloseFormView is a no-op, because this test only re-renders the view and never closes
        // it.
        var cut = ctx.Render<ContributionView>(p => p.Add(x => x.ProjectId, "p1").Add(x => x.FormId, form.Id).Add(x => x.UserType, OwnerTypeEnum.Contributor)
            .Add(x => x.ViewMode, ContributionViewModeEnum.AllowEditing).Add(x => x.ViewOptions, options).Add(x => x.CloseFormView, () => { }));

        // The lock the contributor's load takes once the licence allows; then they submit and the view reloads.
        typeof(ContributionView).GetField("_inputFormLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(cut.Instance, services.Service.LockForm("p1", form.Id, "c1"));
        services.Service.SubmitForm("c1", "p1", form.Id, "c1", "done");
        // Rendering with the same options instance runs the view's reload after the submit, which
        // releases the contributor's lock.
        cut.Render(p => p.Add(x => x.ViewOptions, options));

        // The approver opens the form; the contributor's view reloads again: the approver's lock stays.
        Assert.NotNull(services.Service.LockForm("p1", form.Id, "a1"));
        // Rendering again runs a second reload; a2's failed lock shows that a1's lock was not
        // released by it.
        cut.Render(p => p.Add(x => x.ViewOptions, options));
        Assert.Null(services.Service.LockForm("p1", form.Id, "a2"));
    }

    /// <summary>
    /// Custom Message must not queue anything without an audience; with one, it queues one ad hoc
    /// e-mail task for that audience.
    /// </summary>
    [Fact]
    public async Task Dashboard_CustomMessage_IsQueuedForTheChosenAudience_AndNotWithoutOne()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var triggers = new List<ITriggerStateInfo>();
        var (cut, dialogs, _) = RenderDashboard(ctx, triggers);
        cut.FindAll("li").First(x => x.TextContent.Contains("Custom Message")).Click();
        // The Custom Message view is titled with the campaign name given to RenderDashboard.
        Assert.Contains("Budget - Custom Message", cut.Markup);

        // Without an audience nothing is queued and the view stays open.
        cut.FindAll("button").First(b => b.TextContent.Contains("Send & Close")).Click();
        dialogs.WaitForAssertion(() => Assert.Contains("Select an audience before sending", dialogs.Markup));
        dialogs.FindAll("button").Last(b => b.TextContent.Contains("OK")).Click();
        // The refusal happens before any trigger, and the Custom Message view is still on screen.
        Assert.Empty(triggers);
        Assert.Contains("Budget - Custom Message", cut.Markup);

        // The value is the audience enum's integer as a string, as SendCustomMessage writes it;
        // the assertions below show which filter it chose.
        cut.Find("select.k-multiselect").Change(new ChangeEventArgs { Value = new[] { "3" } });
        // The editor's input handler is called inside InvokeAsync so it runs on the renderer's
        // dispatcher; the text becomes the e-mail subject.
        await cut.InvokeAsync(() => cut.FindComponents<PillEditor>()[0].Instance.OnEditorInput("Please review"));
        cut.FindAll("button").First(b => b.TextContent.Contains("Send & Close")).Click();
        dialogs.WaitForAssertion(() => Assert.Contains("send this message?", dialogs.Markup));
        dialogs.FindAll("button").Last(b => b.TextContent.Contains("Yes")).Click();

        // One ad hoc task, sent by e-mail to the submitted forms' contacts.
        dialogs.WaitForAssertion(() => Assert.Single(triggers));
        // The task travels inside the trigger state and not as one of the project's saved tasks.
        var adhoc = Assert.IsType<AdhocAutomationTriggerStateInfo>(triggers[0]);
        var action = Assert.IsType<NotificationAction>(adhoc.AutomationTask.ActionModel);
        // The audience selected above is the only filter on the action.
        Assert.Equal([MessageFilterTypeEnum.Submitted], action.RecipientFilters);
        Assert.Contains(EmailDistributor.DistributorID, action.DestinationTypes);
        // The default for GetProperty is the empty string, so a missing subject fails the
        // assertion instead of throwing.
        Assert.Equal("Please review", action.DistributorMetadata.GetStorageBag(EmailDistributor.DistributorID).GetProperty("EmailSubject", ""));
    }

    /// <summary>
    /// The dashboard's Custom Message to Incomplete, run as the routing service runs it once the
    /// licence allows: Costs is still with c2, Sales was submitted by c1.
    /// </summary>
    [Fact]
    public async Task Dashboard_CustomMessageToIncomplete_ReachesTheContributorsWhoseFormsAreStillWithThem()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        // Registered before RenderDashboard renders anything; the list fills when the action
        // creates its distributors.
        var sentTo = AddNotificationSending(ctx);
        var triggers = new List<ITriggerStateInfo>();
        var (cut, dialogs, _) = RenderDashboard(ctx, triggers);

        // Incomplete is the audience; in RenderDashboard Sales was submitted by c1 and Costs is
        // still Not Started with c2.
        var adhoc = SendCustomMessage(cut, dialogs, triggers, MessageFilterTypeEnum.Incomplete);
        // The action is run as the routing service would run it, with a context built from the
        // queued trigger.
        await adhoc.AutomationTask.ActionModel.ExecuteAction(new AdhocAutomationTriggerContextInfo(adhoc), ctx.Services, NullLogger.Instance);

        // Only c2, whose form is still with them, is reached; c1 submitted and gets nothing.
        Assert.Equal(["c2@example.com"], sentTo);
    }

    /// <summary>
    /// A "during period" audience reaches its contributors while now lies between the project's
    /// start date and submission deadline, and no one once the deadline has passed.
    /// </summary>
    [Fact]
    public async Task Dashboard_CustomMessageDuringPeriod_ReachesNoOneOutsideTheProjectsPeriod()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var sentTo = AddNotificationSending(ctx);
        var triggers = new List<ITriggerStateInfo>();
        var (cut, dialogs, _) = RenderDashboard(ctx, triggers);
        // The project model from the database stub is the same object as the running project, so
        // changing its options affects the action run next.
        var options = ((DataCollectionProjectModelRw)ctx.Services.GetRequiredService<IDataCollectionDatabaseServiceRw>().GetJob("p1")).Options;
        (options.StartDate, options.SubmissionDeadline) = (DateTime.Now.AddDays(-7), DateTime.Now.AddDays(7));

        // The same sending path, with the period-limited Incomplete audience.
        var adhoc = SendCustomMessage(cut, dialogs, triggers, MessageFilterTypeEnum.IncompleteDuringPeriod);
        await adhoc.AutomationTask.ActionModel.ExecuteAction(new AdhocAutomationTriggerContextInfo(adhoc), ctx.Services, NullLogger.Instance);
        Assert.Equal(["c2@example.com"], sentTo);

        // Cleared so the second run's sends are counted alone.
        sentTo.Clear();
        // A deadline one day in the past puts now outside the period, so the same task must reach
        // no one.
        options.SubmissionDeadline = DateTime.Now.AddDays(-1);
        // The ad hoc task is run again with a fresh context; only the project's dates have
        // changed.
        await adhoc.AutomationTask.ActionModel.ExecuteAction(new AdhocAutomationTriggerContextInfo(adhoc), ctx.Services, NullLogger.Instance);
        Assert.Empty(sentTo);
    }

    /// <summary>The e-mail addresses that notifications are sent to, with the services a notification reads; c1 and c2 are contributors.</summary>
    private static List<string> AddNotificationSending(BunitContext ctx)
    {
        // Each distributor the action creates adds the "email" bag's EmailTo to this list, so one
        // entry stands for one send.
        var sentTo = new List<string>();
        ctx.Services.AddSingleton(Fake<IUserScopedPluginServiceProviderHostRw>.Create(new() { ["CreateDistributor"] = a =>
        {
            sentTo.Add(((PropertyStorage)a[1]).GetStorageBag("email").GetProperty("EmailTo", ""));
            return Fake<IDistributor>.Create(new() { ["Distribute"] = _ => Task.CompletedTask });
        } }));
        // Both services are resolved from the service provider while a notification action runs.
        ctx.Services.AddSingleton(Fake<IUserTransientStorageProvider>.Create());
        ctx.Services.AddSingleton(Fake<IGlobalVariableRepositoryService>.Create(new() { ["GetGlobalVariables"] = _ => new List<GlobalVariableItem>() }));
        return sentTo;
    }

    /// <summary>The dashboard's Custom Message sent by e-mail to the audience; returns the task it queued.</summary>
    private static AdhocAutomationTriggerStateInfo SendCustomMessage(IRenderedComponent<ProjectDashboardView> cut, IRenderedComponent<MudDialogProvider> dialogs, List<ITriggerStateInfo> triggers, MessageFilterTypeEnum audience)
    {
        // The contacts are written through the dashboard's own contact repository, so the action
        // reads them from the same store.
        var contacts = cut.Services.GetRequiredService<IContactRepositoryService>();
        foreach (var id in new[] { "c1", "c2" })
            contacts.SetContact(new SaveContactModel { Id = id, Name = id, DataCollectionContact = { IsContributor = true, Email = id + "@example.com" } });
        // Opens the Custom Message view from the dashboard's menu.
        cut.FindAll("li").First(x => x.TextContent.Contains("Custom Message")).Click();
        // The audience enum's integer value is the option value of the multi-select.
        cut.Find("select.k-multiselect").Change(new ChangeEventArgs { Value = new[] { ((int)audience).ToString() } });
        cut.FindAll("button").First(b => b.TextContent.Contains("Send & Close")).Click();
        // Yes on the last dialog confirms the send; the routing stub then records the trigger.
        dialogs.FindAll("button").Last(b => b.TextContent.Contains("Yes")).Click();
        // Waits until exactly one trigger has arrived, then returns it as the ad hoc trigger.
        dialogs.WaitForAssertion(() => Assert.Single(triggers));
        return Assert.IsType<AdhocAutomationTriggerStateInfo>(triggers[0]);
    }

    /// <summary>
    /// The form progress view shows the form's workbook content and can hide system entries in its
    /// history.
    /// </summary>
    [Fact]
    public async Task FormProgress_ShowsTheFormsWorkbook_AndHidesSystemMessages()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var services = AddDataCollection(ctx);
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IUserSession>.Create());
        var workbook = new Aspose.Cells.Workbook();
        // A recognisable text in A1, which the rendered workbook must show.
        workbook.Worksheets[0].Cells["A1"].PutValue("Region East");
        var file = new MemoryStream();
        workbook.Save(file, Aspose.Cells.SaveFormat.Xlsx);
        // Rewound after saving, so the form refresh reads the workbook from its start.
        file.Position = 0;
        services.Repository.SetProject(new Project { Id = "p1" });
        // Creates the form from the workbook; the data refresh it records is the system message
        // checked below.
        services.Service.RefreshInputForm("p1", null, "Sales.xlsx", file);

        // The view gets the stored form, so it shows that form's workbook and history.
        var cut = ctx.Render<InputFormProgressView>(p => p.Add(x => x.CampaignId, "p1").Add(x => x.CampaignName, "Budget").Add(x => x.CloseView, () => { })
            .Add(x => x.CollectionRunProject, new Project { Id = "p1" }).Add(x => x.InputForm, services.Repository.GetInputForms("p1").Single()));

        Assert.Contains("Region East", cut.Find(".inputform-container").TextContent);
        // Hiding the system messages takes the data refresh out of the history.
        Assert.Contains("System - Data Refresh", cut.Markup);
        // The menu entry is matched on its trimmed text, so whitespace around the label does not
        // matter.
        cut.FindAll("li").First(x => x.TextContent.Trim() == "Hide System Messages").Click();
        Assert.DoesNotContain("System - Data Refresh", cut.Markup);
    }

    /// <summary>
    /// Starting the app clears form locks left from the last run and moves contacts and global
    /// variables from the old single-list files to their new locations.
    /// </summary>
    [Fact]
    public async Task AppStart_ReleasesTheFormLocksOfTheLastRun_AndTakesOnTheOldContactAndVariableLists()
    {
        // A form left open (locked) when the app stopped.
        var install = WebAppStartTests.NewInstall(out var port);
        // A lock file for form f1 of project p1 in workspace ws1, where a lock left by a stopped
        // app would be.
        var lockFile = Path.Combine(install, "Repository", "Segments", "ws1", "Contribution", "Projects", "p1", "Locks", "f1.json");
        Directory.CreateDirectory(Path.GetDirectoryName(lockFile)!);
        // The directory is created first, because writing the file does not create missing
        // folders.
        File.WriteAllText(lockFile, "{\"Id\": \"f1\"}");
        // And the address book as older versions kept it, in one list.
        var database = Path.Combine(install, "Repository", "Segments", "ws1", "Database");
        Directory.CreateDirectory(database);
        // One contact, c1 named Ann, kept in the old single-list file.
        File.WriteAllText(Path.Combine(database, "contacts.json"), "[{\"Id\": \"c1\", \"Name\": \"Ann\"}]");
        var variables = Path.Combine(install, "Repository", "Segments", "ws1", "GlobalVariables");
        Directory.CreateDirectory(variables);
        // One global variable, Region with value EMEA, kept in the old single-list file.
        File.WriteAllText(Path.Combine(variables, "global_variables.json"), "[{\"Name\": \"Region\", \"Value\": \"EMEA\"}]");

        // Runs the app as a separate process over the install; disposed at the end of the test.
        using var app = WebAppStartTests.StartApp(install);
        try
        {
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // Up to 60 attempts, stopping early if the process has exited; each failed request
            // waits one second before the next.
            for (var i = 0; i < 60 && !app.HasExited; i++)
            {
                // The first answer from the root page means start-up has finished, so the loop
                // ends.
                try { await client.GetStringAsync($"http://127.0.0.1:{port}/"); break; }
                catch (System.Net.Http.HttpRequestException) { await Task.Delay(1000); }
            }
        }
        finally
        {
            // The whole process tree is killed whether or not the app answered, so no app outlives
            // the test.
            app.Kill(true);
        }

        // The lock from the last run is gone.
        Assert.False(File.Exists(lockFile));
        // The contact now has its own file, named by its Id, in the Contacts folder.
        Assert.Contains("Ann", File.ReadAllText(Path.Combine(database, "Contacts", "c1.json")));
        // Exactly one other file in the variables folder, apart from the old list, must hold the
        // variable's value.
        Assert.Contains("EMEA", File.ReadAllText(Assert.Single(Directory.GetFiles(variables), f => !f.EndsWith("global_variables.json"))));
    }

    /// <summary>
    /// The routing service in the app's own host can list running projects across its workspaces.
    /// </summary>
    [Fact]
    public void TriggerRouting_ReadsTheRunningProjects_FromTheAppsWorkspaceServices()
    {
        // The on-prem web app's own services, built as its start builds them, with one workspace.
        var install = WebAppStartTests.NewInstall(out _);
        Directory.CreateDirectory(Path.Combine(install, "Repository", "Segments", "ws1"));
        // One workspace, ws1, described by its workspace file.
        File.WriteAllText(Path.Combine(install, "Repository", "Segments", "ws1", "workspace.json"), "{\"Id\": \"ws1\", \"Name\": \"Default\"}");
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        // The host builder reads the install folder from this private static field, so it is set
        // before the builder is created.
        typeof(Program).GetField("_installDirectory", flags)!.SetValue(null, install);
        // The private static CreateHostBuilder is called with no arguments and the on-prem web app
        // mode, as the app's start calls it.
        var builder = (Microsoft.Extensions.Hosting.IHostBuilder)typeof(Program).GetMethod("CreateHostBuilder", flags)!
            .Invoke(null, new object[] { Array.Empty<string>(), ElneNia.SoltaRo.Plugin.Common.Utils.ApplicationModeEnum.OnPremWebApp })!;
        // Only built, never started: resolving the service is all the test needs.
        using var host = builder.Build();

        // What RunQueue asks of every workspace for each trigger once the licence allows it.
        var routing = Assert.IsType<TriggerRoutingService>(host.Services.GetRequiredService<ITriggerRoutingService>());
        // The workspace holds no projects, so the answer is an empty list and not a failure.
        Assert.Empty(routing.GetRunningProjects());
    }

    /// <summary>
    /// From the dashboard an owner unlocks a form, resets it, and sees the reset in the activity
    /// list.
    /// </summary>
    [Fact]
    public async Task Dashboard_UnlocksAndResetsAForm_AndViewActivityShowsTheReset()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        // The triggers are collected and ignored here.
        var (cut, dialogs, _) = RenderDashboard(ctx, new List<ITriggerStateInfo>());
        var repository = ctx.Services.GetRequiredService<IDataCollectionRepositoryService>();
        var service = ctx.Services.GetRequiredService<IDataCollectionService>();
        // A generated form (first in the list), submitted by its contributor and left open (locked).
        var workbook = new MemoryStream();
        new Aspose.Cells.Workbook().Save(workbook, Aspose.Cells.SaveFormat.Xlsx);
        workbook.Position = 0;
        // A new form, Audit, created from an empty workbook; RenderDashboard's Sales and Costs are
        // also in the project.
        service.RefreshInputForm("p1", null, "Audit.xlsx", workbook);
        var form = repository.GetInputForms("p1").Single(x => x.FormName == "Audit.xlsx");
        // Submitted by c1, so the reset has data to undo.
        service.SubmitForm("c1", "p1", form.Id, "c1", "done");
        // A lock held by c1, as if the form were still open in their view.
        service.LockForm("p1", form.Id, "c1");
        // The dashboard is rendered again so it shows the lock icon for Audit.
        cut.Render();

        // Clicking the lock icon releases the lock; the store and the dashboard must both show no
        // lock afterwards.
        cut.Find("i.fa-lock").Click();
        Assert.Empty(repository.GetLocks("p1"));
        Assert.DoesNotContain("fa-lock", cut.Markup);

        // The menu entry is matched on its trimmed text.
        cut.FindAll("li").First(x => x.TextContent.Trim() == "Reset Form").Click();
        dialogs.WaitForAssertion(() => Assert.Contains("reset this form", dialogs.Markup));
        dialogs.FindAll("button").Last(b => b.TextContent.Contains("Yes")).Click();
        // The reset puts the submitted form back to Not Started.
        Assert.True(repository.GetInputForm("p1", form.Id).IsNotStarted);

        cut.FindAll("button").First(b => b.GetAttribute("title") == "View Activity").Click();
        // The activity list loads asynchronously, so the assertion is retried until it shows the
        // reset of Audit.
        cut.WaitForAssertion(() => Assert.Contains("Data for 'Audit' was reset", cut.Markup));
    }

    /// <summary>
    /// A status filter typed in the search box lists only forms with that status, whatever its
    /// capitals.
    /// </summary>
    [Fact]
    public async Task Dashboard_StatusFilterTypedInTheSearchBox_ListsThatStatusForms()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var (cut, _, _) = RenderDashboard(ctx, new List<ITriggerStateInfo>());

        // As the status buttons write it, but typed with capitals: the prefix is taken whatever its case.
        cut.Find(".browse-search-container input").Change("Status:submitted");
        // Sales is the only submitted form in RenderDashboard's project, so it alone is listed.
        Assert.Equal(["Sales"], cut.FindAll(".tree-name-link").Select(x => x.TextContent.Trim()));
    }

    /// <summary>
    /// After a refresh, the dashboard counts reminders from the forms as they are now, not as they
    /// were loaded.
    /// </summary>
    [Fact]
    public async Task Dashboard_Refreshed_CountsTheRemindersByTheFormsAsTheyNowStand()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var (cut, _, _) = RenderDashboard(ctx, new List<ITriggerStateInfo>());
        var repository = ctx.Services.GetRequiredService<IDataCollectionRepositoryService>();
        // One reminder, for c2, whose Costs form is not started.
        Assert.Contains("Contributor Reminders (1)", cut.Markup);

        // Costs' contributor submits it: no contributor has a form left to fill in.
        var costs = repository.GetInputForms("p1").Single(x => x.FormName == "Costs.xlsx");
        // Submitted straight through the service, so the dashboard only learns of it through the
        // Refresh button.
        ctx.Services.GetRequiredService<IDataCollectionService>().SubmitForm("c2", "p1", costs.Id, "c2", "done");
        // Refresh reloads the forms and recounts the reminders.
        cut.Find("button[title='Refresh']").Click();
        Assert.Contains("Contributor Reminders (0)", cut.Markup);
    }

    /// <summary>
    /// Closing the regenerate dialog with Run and no form chosen must not leave the Update Forms
    /// button disabled.
    /// </summary>
    [Fact]
    public async Task Dashboard_UpdateFormsRunWithNoFormChosen_LeavesUpdateFormsEnabled()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        // The generation dialog closed with Run and no form chosen: no job is queued and its id is empty.
        var result = DialogResult.Ok(new ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode.RunProjectsDialog.CompleteEventArgs { Success = true, ExecutionId = "" });
        var dialog = Fake<IDialogReference>.Create(new() { ["get_Result"] = _ => Task.FromResult<DialogResult?>(result) });
        // Registered before RenderDashboard, so the dashboard opens this dialog stub and gets the
        // result above.
        ctx.Services.AddSingleton(Fake<IDialogService>.Create(new() { ["ShowAsync"] = _ => Task.FromResult(dialog) }));
        var (cut, _, _) = RenderDashboard(ctx, new List<ITriggerStateInfo>());

        // The click opens the dialog and handles its result before the button's state is read
        // again.
        cut.Find("button[title='Regenerate Input Forms']").Click();
        // No run completes for an empty id, so Update Forms would stay disabled for good.
        Assert.False(cut.Find("button[title='Regenerate Input Forms']").HasAttribute("disabled"));
    }

    /// <summary>
    /// A campaign created in a folder shows up after the user leaves that folder by its breadcrumb
    /// and opens it again.
    /// </summary>
    [Fact]
    public async Task CampaignList_FolderReachedFromTheBreadcrumb_ListsTheCampaignCreatedSince()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        // Initialised only when it has no settings yet, so a binder already set up in this process
        // is kept.
        if (KnownTypesBinder.JsonSettings == null) KnownTypesBinder.Initialize(NullLogger.Instance);
        // The on-prem event service, its broker relaying each message back at once.
        OnMessageReceivedEventHandler relay = null;
        // The add accessor of OnMessageReceived keeps the subscribed handler, and IssueMessage
        // calls it at once with the message's five strings, so each event comes straight back.
        var broker = Fake<IEventService>.Create(new() { ["add_OnMessageReceived"] = a => relay += (OnMessageReceivedEventHandler)a[0],
            ["IssueMessage"] = a => { relay?.Invoke((string)a[0], (string)a[1], (string)a[2], (string)a[3], (string)a[4]); return Task.CompletedTask; } });
        // The on-prem event service over that broker, so a change to the project tree comes back
        // to the view as an event.
        ctx.Services.AddSingleton<ICustomerEventService>(new OnPremCustomerEventService(broker));
        ctx.Services.AddSingleton<IDatabaseRepositoryServiceRw, DatabaseRepositoryServiceRw>();
        ctx.Services.AddSingleton<ISourceReportRepositoryService, SourceReportRepositoryService>();
        ctx.Services.AddSingleton<IMessageTemplateRepositoryService, MessageTemplateRepositoryService>();
        // The real project database service, so folders and campaigns created below are stored and
        // listed for real.
        ctx.Services.AddSingleton<IDataCollectionDatabaseServiceRw, DataCollectionDatabaseServiceRw>();
        ctx.Services.AddSingleton<IDataCollectionRepositoryService, DataCollectionRepositoryService>();
        // The project editing service is never opened by this test.
        ctx.Services.AddSingleton(Fake<IUserEditContributionProjectService>.Create());
        var db = ctx.Services.GetRequiredService<IDataCollectionDatabaseServiceRw>();
        // Alpha at the top, with Beta as its only child.
        var alpha = db.Create(DatabaseModelTypeEnumRw.Folder, "Alpha");
        db.Create(DatabaseModelTypeEnumRw.Folder, "Beta", alpha);
        var cut = ctx.Render<ElneNia.SoltaRo.WebApp.UI.DataCollection.DataCollectionView>();
        // Opens a folder by clicking the button whose trimmed text is its name.
        void Open(string name) => cut.FindAll(".tree-name-link button").First(b => b.TextContent.Trim() == name).Click();
        Open("Alpha");
        Open("Beta");

        // New Campaign in Beta; the list reloads, then the user goes back to Alpha by its crumb and into Beta again.
        var beta = db.GetNavigationHierarchy().Single().Children.Single().Id;
        // A campaign named Budget created in Beta while the view shows Beta; its event makes the
        // list reload.
        db.Create(DatabaseModelTypeEnumRw.File, "Budget", beta);
        // The reload is event driven, so the assertion is retried until Budget appears.
        cut.WaitForAssertion(() => Assert.Contains("Budget", cut.Markup));
        // Back to Alpha through the breadcrumb, then into Beta again.
        cut.FindAll(".browser-breadcrumb a").First(x => x.TextContent.Trim() == "Alpha").Click();
        Open("Beta");
        // Budget must be in Beta's list after reopening it, not only on the page that saw the
        // event.
        Assert.Contains("Budget", cut.Find(".browser-items").TextContent);
    }

    /// <summary>The dashboard of p1 with two forms, one submitted; triggers are collected instead of run.</summary>
    private static (IRenderedComponent<ProjectDashboardView>, IRenderedComponent<MudDialogProvider>, JobEditItem) RenderDashboard(BunitContext ctx, List<ITriggerStateInfo> triggers)
    {
        // The store, repository and project p1 that the dashboard reads.
        var services = AddDataCollection(ctx);
        var licenses = new OnPremServerLicenseProvider(new MachineHashServiceFactoryWithRepository(services.Storage), new LicenseStorageServiceFactoryWithRepository(services.Storage));
        // Trigger records each trigger state and returns null; nothing is routed or run.
        ctx.Services.AddSingleton(Fake<ITriggerRoutingService>.Create(new() { ["Trigger"] = a => { triggers.Add((ITriggerStateInfo)a[0]); return null; } }));
        ctx.Services.AddSingleton<IContributionAuthenticationService>(new ContributionAuthenticationService(
            Fake<IWorkspaceServiceScopeProvider>.Create(new() { ["GetWorkspaceServiceProviders"] = _ => new List<IServiceProvider>() }), null, licenses));
        // The dashboard acts as the user owner.
        ctx.Services.AddSingleton(Fake<IUserSession>.Create(new() { ["get_UserId"] = _ => "owner" }));
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create(new() { ["GetSettings"] = _ => new CommonSettings() }));
        ctx.Services.AddSingleton(Fake<IMessageTemplateRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IDistributorRepositoryService>.Create());
        ctx.Services.AddSingleton<IVariableService, VariableService>();
        ctx.Services.AddSingleton<IDebugSettingsService>(new OnPremDebugSettingsService());
        // The project opens with its built-in notifications, as the designer creates them.
        services.Project.CreateDefaults(new MessageTemplateRepositoryService(services.Workspace, services.Storage, new NullCustomerEventService(), new NullAuditService()));
        // The job edit item wraps the same projects service, so the dashboard and the test see the
        // same project model.
        var edit = new JobEditItem(JobTypeEnum.Ixrovex, "p1", null, services.Projects, Fake<IDatabaseRepositoryServiceRw>.Create(), NullLogger.Instance);
        // The dashboard opens p1 through this service and gets the edit item above.
        ctx.Services.AddSingleton(Fake<IUserEditContributionProjectService>.Create(new() { ["OpenJob"] = _ => Task.FromResult(edit) }));

        services.Repository.SetProject(new Project { Id = "p1" });
        var submitted = new InputForm("Sales.xlsx", "c1");
        services.Repository.SetInputForm("p1", submitted, true);
        services.Repository.SetInputForm("p1", new InputForm("Costs.xlsx", "c2"), true);
        // Sales submitted by c1 and Costs left with c2: the one submitted and one not started
        // state the counts and audiences rely on.
        services.Service.SubmitForm("c1", "p1", submitted.Id, "c1", "done");

        // The dialog provider is rendered first, so the dashboard's dialogs have a host.
        var dialogs = ctx.Render<MudDialogProvider>();
        var cut = ctx.Render<ProjectDashboardView>(p => p.Add(x => x.CampaignId, "p1").Add(x => x.CampaignName, "Budget"));
        return (cut, dialogs, edit);
    }

    /// <summary>
    /// A contact's name edited in the address book is saved to the store and read back by a new
    /// service.
    /// </summary>
    [Fact]
    public async Task AddressBook_ContactEdits_AreSavedAndReadBack()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var services = AddAddressBook(ctx);
        // The address book reads datasources through this service.
        ctx.Services.AddSingleton<IDatasourceRepositoryService>(new DatasourceRepositoryService(services.Workspace, services.Storage, new NullAuditService()));
        ctx.Services.AddSingleton(Fake<IUserScopedPluginServiceProviderHostRw>.Create());
        var contacts = ctx.Services.GetRequiredService<IContactService>();
        // One contact, Ann, created before the view renders.
        contacts.Create("Ann");

        var cut = ctx.Render<AddressBookView>();
        // Changing the name box saves the new name; there is no separate save step.
        cut.Find(".k-textbox input").Change("Ann Smith");

        // A new service over the same store reads the edit back.
        var stored = new ContactService(new ContactRepositoryService(services.Workspace, services.Storage, new NullAuditService(), new NullCustomerEventService()));
        Assert.Equal("Ann Smith", Assert.Single(stored.GetContacts()).Name);
        Assert.Contains("Ann Smith", cut.Markup);
    }

    /// <summary>
    /// An access rule edited in the address book dialog is saved with its element selection and
    /// read back from the store.
    /// </summary>
    [Fact]
    public async Task AddressBook_AccessRuleEdits_AreSavedAndReadBack()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var services = AddAddressBook(ctx);
        // The model file is copied to a new temporary folder, so the server it starts never
        // touches the test's own copy.
        var model = Path.Combine(Directory.CreateTempSubdirectory("cw-adaptive").FullName, "model.xml");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "model.xml"), model);
        await using var server = await AdaptiveStandIn.StartAsync(model);
        KnownTypesBinder.Initialize(NullLogger.Instance); // as the plugin factory's start does, once the plugin is loaded
        var datasources = new DatasourceRepositoryService(services.Workspace, services.Storage, new NullAuditService());
        var connection = new AdaptiveStoredConnection { Id = "1", FriendlyName = "Adaptive", Enabled = true, Username = "planner@example.com", Password = "secret" };
        connection.SetMetadataProperty("ApiAddress", server.BaseAddress.ToString());
        datasources.AddConnection(connection);
        // The plugin's service provider over the datasources above; the address book gets it
        // through the plugin host below.
        var adaptive = new AdaptiveServiceProvider(datasources, Fake<ISettingsRepositoryService>.Create(), NullHarLoggingFactory.Instance, NullLogger.Instance);
        ctx.Services.AddSingleton<IDatasourceRepositoryService>(datasources);
        ctx.Services.AddSingleton(Fake<IUserScopedPluginServiceProviderHostRw>.Create(new() { ["GetPluginServiceProvider"] = _ => adaptive }));
        var contacts = ctx.Services.GetRequiredService<IContactService>();
        contacts.Create("Ann");
        var ann = contacts.GetContacts().Single();
        // A manual rule on Region with nothing selected yet; the dialog then selects one element.
        ann.GetMetadata<ContactAdaptiveMetadata>().AccessRules = [new SaveAdaptiveAccessRule { Dimension = "Region", AccessType = AccessTypeEnum.Manual }];
        // Saved before the view renders, so the view shows the stored rule.
        contacts.SaveContact(ann);

        var dialogs = ctx.Render<MudDialogProvider>();
        var cut = ctx.Render<AddressBookView>();
        // The pencil button opens the contact's access rule dialog.
        cut.Find("button:has(.fa-pencil)").Click();
        // The dialog loads the Region elements from the server, so the assertion waits until East
        // is shown.
        dialogs.WaitForAssertion(() => Assert.Contains("East", dialogs.Markup));
        // The checkbox for element 51 is ticked; the assertions below expect 51 as the only
        // single-element selection.
        dialogs.Find("#accessitem_51").Change(true);
        dialogs.FindAll("button").First(b => b.TextContent.Contains("Ok")).Click();

        // A new service over the same store reads the rule back: East alone, by its id.
        var stored = new ContactService(new ContactRepositoryService(services.Workspace, services.Storage, new NullAuditService(), new NullCustomerEventService()));
        // Exactly one contact with exactly one rule.
        var rule = Assert.Single(Assert.Single(stored.GetContacts()).GetMetadata<ContactAdaptiveMetadata>().AccessRules);
        Assert.Equal(AccessTypeEnum.Manual, rule.AccessType);
        // Only the single-element selection holds an Id, and it is 51.
        Assert.Equal([51], rule.SingleElementSelection);
        // No element-with-children or element-with-descendants selection was added.
        Assert.Empty(rule.ElementAndChildrenSelection.Concat(rule.ElementAndDescendantsSelection));
    }

    /// <summary>
    /// The objects AddDataCollection builds, handed to helpers and tests that must write to the
    /// same store.
    /// </summary>
    private record DataCollectionServices(IRepositoryStorageService Storage, IWorkspaceLocator Workspace, DataCollectionRepositoryService Repository, DataCollectionService Service,
        DataCollectionProjectModelRw Project, IDataCollectionDatabaseServiceRw Projects);

    /// <summary>The address book's services around the contact store.</summary>
    private static DataCollectionServices AddAddressBook(BunitContext ctx)
    {
        // The data collection services first, then the address book's own services added on top.
        var services = AddDataCollection(ctx);
        ctx.Services.AddLogging();
        ctx.Services.AddSingleton<IDistributorRepositoryService, DistributorRepositoryService>();
        ctx.Services.AddSingleton<IAuditCustomerUserSessionActivityService, NullAuditCustomerUserSessionActivityService>();
        // The address book resolves these services; none of them is exercised here.
        ctx.Services.AddSingleton(Fake<IContributionAuthenticationService>.Create());
        ctx.Services.AddSingleton(Fake<IServerLicenseProvider>.Create());
        ctx.Services.AddSingleton(Fake<IAuthenticationRepositoryService>.Create());
        return services;
    }

    /// <summary>Project p1 with its form Budget, whose B2 is the Sales input for North, given to c1 and the approvers.</summary>
    private static InputForm AddSalesForm(DataCollectionServices services, List<string> approvers)
    {
        // A2 holds the row key North and B2 its value 10.
        var workbook = new Aspose.Cells.Workbook();
        workbook.Worksheets[0].Cells["A2"].PutValue("North");
        workbook.Worksheets[0].Cells["B2"].PutValue(10);
        // The formula declares B2 as an input cell of the Sales data model, with Region read from
        // column A; this is why B2 is the form's only input cell and North its row.
        workbook.Worksheets[0].Cells["C1"].Formula = "=RW_INPUT(B2:B2,\"Sales\",\"Region\",A:A)";
        var file = new MemoryStream();
        workbook.Save(file, Aspose.Cells.SaveFormat.Xlsx);
        // Rewound after saving, so the refresh reads the workbook from its start.
        file.Position = 0;
        services.Repository.SetProject(new Project { Id = "p1" });
        // Creates the form Budget.xlsx from the workbook; Single() below holds because p1 has no
        // other form yet.
        services.Service.RefreshInputForm("p1", null, "Budget.xlsx", file);
        var form = services.Repository.GetInputForms("p1").Single();
        // Gives the form to contributor c1 with the given approvers, acting as owner; an empty
        // list leaves it with no approver.
        services.Service.UpdateFormConfiguration("p1", form.Id, "c1", approvers, "owner");
        return form;
    }

    /// <summary>The data collection repository and service, as the on-prem app registers them.</summary>
    private static DataCollectionServices AddDataCollection(BunitContext ctx)
    {
        // A new temporary folder on every call, so each test has its own store on disk.
        var storage = new FileRepositoryStorageService(new RepoPathService(Directory.CreateTempSubdirectory("cw-dc").FullName), new NullRepositoryCacheService());
        ctx.Services.AddSingleton<IRepositoryStorageService>(storage);
        // Every repository here works in the single workspace ws1.
        var workspace = new OnPremStaticWorkspaceLocator("ws1");
        var events = new NullCustomerEventService();
        // The contacts share the store, workspace and event service with the data collection
        // repository.
        var contacts = new ContactRepositoryService(workspace, storage, new NullAuditService(), events);
        // The project tree holds one data collection project, p1.
        var project = new DataCollectionProjectModelRw(new SaveDataCollectionModelRw { Id = "p1", Name = "Budget" }, new());
        // GetJob and GetJobs both return this one model, so changes to it are seen everywhere it
        // is read.
        var projects = Fake<IDataCollectionDatabaseServiceRw>.Create(new() { ["GetJob"] = _ => project, ["GetJobs"] = _ => new List<IProjectModelRw> { project } });
        var repository = new DataCollectionRepositoryService(workspace, storage, projects, new NullAuditService(), events);
        // Its trigger routing is a separate stub, so form status changes raise nothing the tests
        // collect; RenderDashboard registers its own stub for the dashboard.
        var service = new DataCollectionService(repository, contacts, new AuthenticationRepositoryService(storage), Fake<ITriggerRoutingService>.Create(), events, null);
        ctx.Services.AddSingleton<IContactRepositoryService>(contacts);
        ctx.Services.AddSingleton<IContactService, ContactService>();
        ctx.Services.AddSingleton(projects);
        ctx.Services.AddSingleton<IDataCollectionRepositoryService>(repository);
        ctx.Services.AddSingleton<IDataCollectionService>(service);
        ctx.Services.AddSingleton<ICustomerEventService>(events);
        // The same objects that were registered, so a test can write through them and a view will
        // read the same state.
        return new DataCollectionServices(storage, workspace, repository, service, project, projects);
    }
}
