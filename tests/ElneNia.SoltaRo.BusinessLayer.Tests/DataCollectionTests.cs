/*
 * Tests the data-collection side of the business layer from end to end with xUnit. The areas
 * covered are the form status workflow through DataCollectionService and its repository,
 * automation tasks and their form status, schedule, webhook and manual triggers, licence gating of
 * the trigger queue, the XlBook web view of RW_INPUT input cells, exports of submitted values, and
 * burst project runs. Most tests build a file-backed repository in a new temp folder, so each
 * starts with no stored projects. QueueRecorder keeps raised trigger states in order,
 * MemoryTriggerStorage keeps trigger bags in a dictionary, and UploadForm gives the export tests a
 * shared one-cell form.
 */
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.MetadataRW;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ManualTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.WebHook;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using Microsoft.Extensions.DependencyInjection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ProjectStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using Microsoft.Extensions.Logging.Abstractions;
using System.Net;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Export;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using System.Net.Sockets;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class DataCollectionTests
{
    /// <summary>
    /// Walks two forms through the status cycle with one service. After each call it reads the
    /// stored form back from the repository rather than trusting the locals. It then checks the
    /// order of the queued trigger states, the activity count and the single-holder lock.
    /// </summary>
    [Fact]
    public void FormWorkflow_SubmitApproveRejectResubmitRecallLock_ThroughTheService()
    {
        // Storage is rooted in a new temp folder, so the repository starts with no projects, forms
        // or tasks left by other tests.
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        var workspace = new OnPremStaticWorkspaceLocator("ws1");
        var events = new NullCustomerEventService();
        var repository = new DataCollectionRepositoryService(workspace, storage, null, new NullAuditService(), events);
        // QueueRecorder is passed as the trigger routing service, so every state the service
        // raises is appended to queue.States in order and nothing is run.
        var queue = new QueueRecorder();
        var service = new DataCollectionService(repository, new ContactRepositoryService(workspace, storage, new NullAuditService(), events),
            new AuthenticationRepositoryService(storage), queue, events, null);
        repository.SetProject(new Project { Id = "p1" });
        var first = new InputForm("a.xlsx", "c1");
        var second = new InputForm("b.xlsx", "c2");
        // The contact ids given to the two forms, c1 and c2, are the contacts that later submit
        // and recall them.
        repository.SetInputForm("p1", first, true);
        repository.SetInputForm("p1", second, true);
        // Rereads the stored form by id, so each assertion sees what the service saved rather than
        // the object created above.
        InputForm Read(InputForm form) => repository.GetInputForm("p1", form.Id);

        // This is the first queued state, a ProjectStatusTriggerStateInfo, which is why the
        // expected sequence below opens with ProjectStatusTypeEnum.Running.
        service.SetProjectStatus("p1", ProjectStatusTypeEnum.Running, "owner");
        Assert.Equal(ProjectStatusTypeEnum.Running, repository.GetProject("p1").ProjectStatus);
        // Records one contributor edit of B2 with an empty second list; recorded changes add no
        // entry to the expected trigger sequence below.
        service.RecordContributorFormChanges("p1", first.Id, "c1", new() { new() { CellName = "B2", ModifiedValue = "10" } }, new());
        // Each submit hands the form to its approver, which the next assertion checks on the first
        // form.
        service.SubmitForm("c1", "p1", first.Id, "c1", "done");
        service.SubmitForm("c2", "p1", second.Id, "c2", "done");
        Assert.True(Read(first).IsSubmitted && Read(first).BelongsToApprover);
        // Assert.Throws matches the exact type, so the second submit must throw System.Exception
        // itself and not a subclass of it.
        Assert.Throws<Exception>(() => service.SubmitForm("c1", "p1", first.Id, "c1", "again"));

        // Approval and rejection act as owner; the rejected form goes back to its contributor with
        // IsRejected set.
        service.ApproveForm("owner", "p1", first.Id, "owner", "ok");
        service.RejectForm("owner", "p1", second.Id, "owner", "fix it");
        Assert.True(Read(first).IsApproved);
        Assert.True(Read(second).IsRejected && Read(second).BelongsToContributor);
        // Resubmitting and then recalling leaves the second form with its contributor and still
        // rejected. The recall restores the state from before the submit rather than a fresh one.
        service.SubmitForm("c2", "p1", second.Id, "c2", "fixed");
        service.RecallSubmittedForm("c2", "p1", second.Id);
        Assert.True(Read(second).BelongsToContributor && Read(second).IsRejected);
        // Recalling an approval puts the first form back with the approver in the submitted state.
        service.RecallApprovedForm("owner", "p1", first.Id);
        Assert.True(Read(first).BelongsToApprover && Read(first).IsSubmitted);
        // An approver comment on B2; like the contributor edit, it adds nothing to the queued
        // states checked below.
        service.RecordApproverFormChanges("p1", first.Id, "owner", new() { new() { CellName = "B2", Comment = "why?" } });
        // With the form back with the approver and carrying approver changes, the contributor's
        // recall is expected to throw.
        Assert.Throws<Exception>(() => service.RecallSubmittedForm("c1", "p1", first.Id));

        // Every change queued its trigger and left an activity entry.
        Assert.Equal(new object[] { ProjectStatusTypeEnum.Running, FormStatusChangeTypeEnum.Submitted, FormStatusChangeTypeEnum.Submitted, FormStatusChangeTypeEnum.Approved, FormStatusChangeTypeEnum.Rejected, FormStatusChangeTypeEnum.Submitted, FormStatusChangeTypeEnum.RecallSubmitted, FormStatusChangeTypeEnum.RecallApproved },
            queue.States.Select(x => x is FormStatusTriggerStateInfo f ? (object)f.StatusChangeType : ((ProjectStatusTriggerStateInfo)x).StatusChangeType));
        // Eight entries match the eight queued states: one project status change and seven form
        // status changes.
        Assert.Equal(8, repository.GetTasks("p1").Count);

        // A form is locked once at a time, until the lock is released.
        Assert.NotNull(service.LockForm("p1", first.Id, "c1"));
        // While c1 holds the lock, another contact's LockForm returns null rather than throwing.
        Assert.Null(service.LockForm("p1", first.Id, "c2"));
        // UnlockForm takes no contact id, so it releases the lock whoever holds it.
        service.UnlockForm("p1", first.Id);
        Assert.NotNull(service.LockForm("p1", first.Id, "c2"));
    }

    /// <summary>
    /// Checks that the default task named approver_workflow produces a context for a Submitted form
    /// status.
    /// </summary>
    [Fact]
    public void BuiltinApproverWorkflow_FiresWhenAContributorSubmits()
    {
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        // The project is built from a save model holding only its id. CreateDefaults then adds its
        // built-in items, using a message template repository on fresh storage.
        var project = new DataCollectionProjectModelRw(new SaveDataCollectionModelRw { Id = "p1" }, new());
        project.CreateDefaults(new MessageTemplateRepositoryService(new OnPremStaticWorkspaceLocator("ws1"), storage, new NullCustomerEventService(), new NullAuditService()));

        // The state SubmitForm raises: the form now awaits its approver.
        var submitted = new FormStatusTriggerStateInfo("p1", "f1", FormStatusChangeTypeEnum.Submitted, "c1");
        // Single requires exactly one default task with that name. Trigger storage is passed as
        // null for this check.
        Assert.NotNull(project.AutomationTasks.Single(x => x.Name == "approver_workflow").CheckTriggers("p1", submitted, null, NullLogger.Instance));
    }

    /// <summary>
    /// Builds a task from its save model and checks that the form status trigger filters on both
    /// project and status. It then runs the webhook action against a local HttpListener and reads
    /// back the reply.
    /// </summary>
    [Fact]
    public async Task AutomationTask_FormStatusTriggerFiresItsWebHookAction_ForItsProjectAndStatusOnly()
    {
        // Binding to port 0 lets the system pick a free port. The listener is stopped straight
        // away so that the HttpListener below can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The task is built from its saved form, as the project model loads it.
        var task = new AutomationTaskModel(new SaveAutomationTaskModel
        {
            Id = "t1", Name = "notify", Enabled = true,
            Triggers = new() { new FormStatusTriggerSaveModel { StatusChangeTypes = { FormStatusChangeTypeEnum.Submitted } } },
            Action = new WebHookActionSaveModel { WebhookUrl = $"http://127.0.0.1:{port}/hook" }
        });
        // Keeps whatever the trigger stores between the three checks in memory.
        var storage = new MemoryTriggerStorage();
        // Approved is not in the trigger's StatusChangeTypes, so no context is returned.
        Assert.Null(task.CheckTriggers("p1", new FormStatusTriggerStateInfo("p1", "f1", FormStatusChangeTypeEnum.Approved, "c1"), storage, NullLogger.Instance));
        // The task is checked for p2 while the state names p1, and the mismatch returns null: a
        // state fires only the tasks of its own project.
        Assert.Null(task.CheckTriggers("p2", new FormStatusTriggerStateInfo("p1", "f1", FormStatusChangeTypeEnum.Submitted, "c1"), storage, NullLogger.Instance));
        // A matching project and status yield a context carrying the form id and the invoking
        // contact.
        var context = task.CheckTriggers("p1", new FormStatusTriggerStateInfo("p1", "f1", FormStatusChangeTypeEnum.Submitted, "c1"), storage, NullLogger.Instance);
        Assert.Equal("f1", Assert.IsType<FormStatusTriggerContextInfo>(context).InputFormId);
        Assert.Equal("c1", context.InvokeContactId);

        // The listener is started and GetContextAsync is taken before the action runs, so the
        // request cannot arrive while nothing is listening.
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var received = listener.GetContextAsync();
        // The container registers only an ICWHarLoggingFactory; no other service is given to the
        // action.
        var services = new ServiceCollection().AddSingleton<ICWHarLoggingFactory>(new NullHarLoggingFactory()).BuildServiceProvider();

        // The action is started but not awaited yet: awaiting it first would wait for a response
        // that is only sent further down.
        var running = task.ActionModel.ExecuteAction(context, services, NullLogger.Instance);
        var call = await received;
        Assert.Equal("/hook", call.Request.Url!.AbsolutePath);
        // The body written here, "ok", is what the action must report back as ResponseData.
        call.Response.OutputStream.Write("ok"u8);
        call.Response.Close();
        Assert.Equal("ok", Assert.IsType<WebHookActionResultInfo>(await running).ResponseData);
    }

    /// <summary>
    /// Checks schedule triggers against last-run times held in MemoryTriggerStorage.
    /// </summary>
    [Fact]
    public void ScheduleTrigger_RunsWhenDueOnly()
    {
        var storage = new MemoryTriggerStorage();
        // Each trigger recurs on the cron in Frequency, and its StorageId names the bag that holds
        // its last run time.
        ScheduleTrigger Create(string cron, string id) => new(new ScheduleTriggerSaveModel { Frequency = cron, ScheduleType = ScheduleTypeEnum.Reoccurring, StorageId = id });
        // Due daily at this minute: its run stays recorded however long the checks take (every minute,
        // a check past the minute's end fired again).
        var now = DateTime.Now;
        // Builds "minute hour * * *" from the current time; at 14:07, for example, it is "7 14 * *
        // *", so one occurrence falls in the current minute.
        var daily = Create($"{now.Minute} {now.Hour} * * *", "due");
        // A yearly schedule that serves as the trigger that is not due.
        var yearly = Create("0 0 1 1 *", "later");

        // The first check only records a baseline.
        Assert.Null(daily.CheckTrigger("p1", new ScheduleTriggerStateInfo(), storage, NullLogger.Instance));

        // Backdates both last runs by two minutes. At 14:07:30 the last run becomes 14:05:30, so
        // the daily occurrence at 14:07:00 lies between the last run and now.
        storage.Set("due", now.AddMinutes(-2));
        storage.Set("later", now.AddMinutes(-2));
        // Only the daily trigger has an occurrence inside its window, so only it returns a
        // context.
        Assert.NotNull(daily.CheckTrigger("p1", new ScheduleTriggerStateInfo(), storage, NullLogger.Instance));
        Assert.Null(yearly.CheckTrigger("p1", new ScheduleTriggerStateInfo(), storage, NullLogger.Instance));
        // The run was recorded, so the same occurrence does not fire twice.
        Assert.Null(daily.CheckTrigger("p1", new ScheduleTriggerStateInfo(), storage, NullLogger.Instance));
    }

    [Fact]
    public void WebHook_QueuedByTheService_RightActionNameRunsWrongNameIsRefused()
    {
        var queue = new QueueRecorder();
        // The service is given the recorder, so each RunWebHook call appends one state to
        // queue.States.
        var service = new WebHookTriggerService(queue);
        var trigger = new WebHookTrigger(new WebHookTriggerSaveModel { ActionName = "refresh-key" });
        var parameters = new Dictionary<string, string> { ["period"] = "Jan" };

        // Both calls are queued whatever the action name; the name is only filtered later, in
        // CheckTrigger.
        service.RunWebHook("p1", "refresh-key", parameters);
        service.RunWebHook("p1", "wrong-key", parameters);
        // States[0] comes from the refresh-key call, which matches the trigger's ActionName.
        var context = trigger.CheckTrigger("p1", queue.States[0], new MemoryTriggerStorage(), NullLogger.Instance);
        // The test expects the context to keep Jan after the caller's dictionary changes to Feb,
        // so the context's parameters must not follow later edits to the caller's dictionary.
        parameters["period"] = "Feb";
        Assert.Equal("Jan", Assert.IsType<WebHookTriggerContextInfo>(context).Parameters["period"]);
        // States[1] carries wrong-key, and States[0] checked for p2 names another project, so both
        // checks return null.
        Assert.Null(trigger.CheckTrigger("p1", queue.States[1], new MemoryTriggerStorage(), NullLogger.Instance));
        Assert.Null(trigger.CheckTrigger("p2", queue.States[0], new MemoryTriggerStorage(), NullLogger.Instance));
    }

    /// <summary>
    /// Expects a manual start to yield a ManualTriggerContextInfo even though the task's only
    /// configured trigger is a webhook trigger.
    /// </summary>
    [Fact]
    public void ManualStart_OfAStoredTask_IsReportedAsAManualTrigger()
    {
        // The action's URL points at port 1, but this test never runs the action.
        var task = new AutomationTaskModel(new SaveAutomationTaskModel
        {
            Id = "t1", Name = "refresh", Enabled = true,
            Triggers = new() { new WebHookTriggerSaveModel { ActionName = "refresh-key" } },
            Action = new WebHookActionSaveModel { WebhookUrl = "http://127.0.0.1:1/hook" }
        });
        // The manual state names project p1, task t1 and the user who started it.
        var context = task.CheckTriggers("p1", new ManualTriggerStateInfo("p1", "t1", "owner"), new MemoryTriggerStorage(), NullLogger.Instance);
        // The type id is what the activity record names as the trigger that invoked the task.
        Assert.IsType<ManualTriggerContextInfo>(context);
        // The type id and the invoking user are both carried on the returned context.
        Assert.Equal("ManualTrigger", context.TriggerTypeId);
        Assert.Equal("owner", context.InvokeUserAccountId);
    }

    /// <summary>
    /// Checks that, with nothing licensed, contribution access is refused and queued triggers are
    /// never routed.
    /// </summary>
    [Fact]
    public async Task ProjectRunsAndContributionAccess_StayBehindTheServerLicence()
    {
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        // Both the machine hash and the licence storage factories read the fresh repository. With
        // nothing stored there, the test expects no contribution licence.
        using var licenseProvider = new OnPremServerLicenseProvider(new MachineHashServiceFactoryWithRepository(storage), new LicenseStorageServiceFactoryWithRepository(storage));
        var licenseInfo = new ContributionAuthenticationService(new NoWorkspaces(), null, licenseProvider).GetContributionLicenseInfo();
        Assert.False(licenseInfo.HasContribution);
        // CheckThrowAccess is passed as a method group, and its exception message must match this
        // text exactly.
        Assert.Equal("A Contribution license is required.", Assert.Throws<Exception>(licenseInfo.CheckThrowAccess).Message);

        // Without a licence, queued triggers never reach the running projects.
        var workspaces = new NoWorkspaces();
        // The routing service gets NoWorkspaces and no timer tasks, so the test can count whether
        // it ever asks for workspaces.
        var routing = new TriggerRoutingService(workspaces, licenseProvider, new NullTimerTaskService(), NullLogger<ITriggerRoutingService>.Instance);
        // Queues one webhook state through the routing service before the queue runs.
        new WebHookTriggerService(routing).RunWebHook("p1", "refresh-key", new());
        // RunQueue must keep running until the 300 ms token cancels and then end with an
        // OperationCanceledException; ThrowsAnyAsync also accepts subclasses such as
        // TaskCanceledException.
        using var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Task.Run(() => routing.RunQueue(stop.Token)));
        // Asked counts calls for the workspace list, so zero means the queued state never reached
        // any workspace.
        Assert.Equal(0, workspaces.Asked);
    }

    /// <summary>
    /// Workspace provider with no workspaces that counts how often the list is requested.
    /// </summary>
    private class NoWorkspaces : IWorkspaceServiceScopeProvider
    {
        public int Asked { get; private set; }
        public List<IServiceProvider> GetWorkspaceServiceProviders()
        {
            Asked++;
            return new();
        }
        /// <summary>
        /// Lookup by id returns null for every workspace id.
        /// </summary>
        public IServiceProvider GetWorkspaceServiceProviderById(string workspaceId) => null;
    }

    [Fact]
    public void WebView_ReadsAWorkbooksInputCellsAndWritesChangesBack()
    {
        var workbook = new Aspose.Cells.Workbook();
        var cells = workbook.Worksheets[0].Cells;
        cells["A2"].PutValue("North");
        cells["A3"].PutValue("South");
        cells["B2"].PutValue(10);
        cells["B3"].PutValue(20);
        // As the assertions below read it, RW_INPUT takes the input range, the data model name,
        // and then a field name with the range its member is read from. Here Region comes from
        // column A, so B2 is North and B3 is South.
        cells["C1"].Formula = "=RW_INPUT(B2:B3,\"Sales\",\"Region\",A:A)";

        using var book = new XlBook(workbook);
        var inputs = book.GetInputCells();
        // Cell names are qualified with the quoted sheet name. They are sorted because the order
        // GetInputCells returns is not asserted.
        Assert.Equal(new[] { "'Sheet1'!B2", "'Sheet1'!B3" }, inputs.Select(x => x.CellName).OrderBy(x => x));
        Assert.Equal(new[] { "Region" }, book.FormFieldsMap["Sales"]);

        // The B2 input's Tuple identifies it by its Region member. The modification below targets
        // the cell by form name and tuple, not by cell name.
        var north = inputs.Single(x => x.CellName.EndsWith("!B2"));
        // No OriginalValue is given, yet the single change reports 10: the original comes from the
        // workbook cell, and 15 becomes the modified value.
        book.LoadValueModifications(new DataFrame { CellValues = { new TupleValue { FormName = "Sales", Tuple = north.Tuple, ModifiedValue = "15" } } });
        var change = Assert.Single(book.GetCellModifications());
        Assert.Equal(("'Sheet1'!B2", "10", "15"), (change.CellName, change.OriginalValue, change.ModifiedValue));
    }

    [Fact]
    public void WebView_ASavedValueReturnsToItsOwnDataModel_NotToTheSameRegionOnAnotherSheet()
    {
        // One form, two sheets: Sales and Costs, each by Region with a North row.
        var workbook = new Aspose.Cells.Workbook();
        var sales = workbook.Worksheets[0].Cells;
        sales["A2"].PutValue("North");
        sales["B2"].PutValue(10);
        sales["C1"].Formula = "=RW_INPUT(B2:B2,\"Sales\",\"Region\",A:A)";
        var costs = workbook.Worksheets.Add("Costs").Cells;
        costs["A2"].PutValue("North");
        costs["B2"].PutValue(7);
        // Same Region member on another sheet, but under the data model name Costs.
        costs["C1"].Formula = "=RW_INPUT(B2:B2,\"Costs\",\"Region\",A:A)";
        using var book = new XlBook(workbook);

        // The contributor's saved Sales value, as the form view loads it back.
        book.LoadValueModifications(new DataFrame { CellValues = { new TupleValue { FormName = "Sales", Tuple = "North", OriginalValue = "10", ModifiedValue = "15" } } });

        // Only Sales on Sheet1 changes. The Costs cell has the same North tuple but another form
        // name, so it is left alone.
        var change = Assert.Single(book.GetCellModifications());
        Assert.Equal(("Sales", "'Sheet1'!B2", "15"), (change.FormName, change.CellName, change.ModifiedValue));
    }

    [Fact]
    public void WebView_AFieldOnAnotherSheet_IsReadFromThatSheet()
    {
        // Region by row on the form's sheet, Year from one cell of a Settings sheet.
        var workbook = new Aspose.Cells.Workbook();
        var cells = workbook.Worksheets[0].Cells;
        cells["A2"].PutValue("North");
        cells["B1"].PutValue("Plan");
        cells["B2"].PutValue(10);
        // A second field pair reads Year from the single cell Settings!B1 rather than from a
        // column, so every input cell gets the same Year member.
        cells["C1"].Formula = "=RW_INPUT(B2:B2,\"Sales\",\"Region\",A:A,\"Year\",Settings!B1)";
        workbook.Worksheets.Add("Settings").Cells["B1"].PutValue(2025);

        using var book = new XlBook(workbook);

        // The tuple joins the members in field order with "####": Region North, then Year 2025,
        // gives "North####2025".
        Assert.Equal("North####2025", Assert.Single(book.GetInputCells()).Tuple);
    }

    [Fact]
    public void WebView_AMergeOverTwoRows_TakesNoCellOfTheRowBelow()
    {
        // A1:A2 merged as the 'Region' heading over the two heading rows.
        var workbook = new Aspose.Cells.Workbook();
        var cells = workbook.Worksheets[0].Cells;
        cells["A1"].PutValue("Region");
        // Merge takes first row, first column, row count and column count, so (0, 0, 2, 1) merges
        // A1:A2.
        cells.Merge(0, 0, 2, 1);
        cells["B1"].PutValue("Q1");
        cells["B2"].PutValue("Plan");
        cells["A3"].PutValue("North");
        cells["B3"].PutValue(1);

        using var book = new XlBook(workbook);

        // The second row starts under Q1, as the first row's rowspan covers its first column.
        var rows = book.Sheets[0].Rows.Select(r => r.Cells.Select(c => c.CellName).ToList()).ToList();
        // A2 lies under the merge and appears in no row. The second row holds only B2, and the
        // third starts at A3 again.
        Assert.Equal(["'Sheet1'!A1", "'Sheet1'!B1"], rows[0]);
        Assert.Equal(["'Sheet1'!B2"], rows[1]);
        Assert.Equal(["'Sheet1'!A3", "'Sheet1'!B3"], rows[2]);
    }

    [Fact]
    public void WebView_AnInputCellInABuiltInFormat_ShowsThroughIt()
    {
        // A form saved by Excel names its percent format by id alone (9, "0%").
        var workbook = new ClosedXML.Excel.XLWorkbook();
        var sheet = workbook.AddWorksheet("Sheet1");
        sheet.Cell("A2").Value = "North";
        sheet.Cell("B2").Value = 0.25;
        // Sets the built-in format by its id alone, with no format string written.
        sheet.Cell("B2").Style.NumberFormat.NumberFormatId = 9;
        // ClosedXML's FormulaA1 is given without the leading "=", unlike the Aspose formulas
        // above.
        sheet.Cell("C1").FormulaA1 = "RW_INPUT(B2:B2,\"Rate\",\"Region\",A:A)";
        var file = new MemoryStream();
        workbook.SaveAs(file);
        // Rewinds the stream after saving; otherwise Aspose would start reading at its end.
        file.Position = 0;

        // Rows[1].Cells[1] below is B2, since row and cell indexes start at zero.
        using var book = new XlBook(new Aspose.Cells.Workbook(file));

        // The contributor reads 25%, not 0.25 (which would have them type 30 for 30%).
        Assert.Equal("25%", book.Sheets[0].Rows[1].Cells[1].DisplayValue);
    }

    [Fact]
    public void Export_TakesASmallNumberTheContributorTyped_AsItsValue()
    {
        // The form holds 0.0001 in B2 under the Rate data model and has no approvers.
        var (service, form, file) = UploadForm("Rates.xlsx", "Rate", "Region", "North", 0.0001, []);

        // The contributor types 0.00005 into B2 (the cell keeps it as the text a double gives).
        using var book = new XlBook(new Aspose.Cells.Workbook(new MemoryStream(file.ToArray())));
        // The book reads a copy of the uploaded bytes; its modifications are then recorded through
        // the service like a contributor's edits.
        book.Sheets[0].Rows[1].Cells[1].SetCellValue("0.00005");
        service.RecordContributorFormChanges("p1", form.Id, "c1", book.GetCellModifications(), []);
        service.SubmitForm("c1", "p1", form.Id, "c1", "done");

        // Passing true returns a DataTable, and the single input cell must give exactly one row.
        var row = service.GetDataModelData("p1", "Rate", true).Rows.Cast<System.Data.DataRow>().Single();
        // Both columns are cast to decimal, so the export must carry the typed 0.00005 and the
        // original 0.0001 as those exact decimal values.
        Assert.Equal((0.00005m, 0.0001m), ((decimal)row["Data.NewValue"], (decimal)row["Data.OldValue"]));
    }

    [Fact]
    public async Task CubeExport_AnElementMappedToTheFormName_IsTakenFromEachRow()
    {
        // One form per region (France.xlsx), its input cells by Measure; the editor maps Region to Form.Name.
        var (service, form, _) = UploadForm("France.xlsx", "Sales", "Measure", "Units", 10, ["a1"]);
        // The change reuses the stored input cell's name, so it targets the same cell the form
        // defines.
        var units = form.GetDataFrameItems().SystemFrame.CellValues.Single();
        service.RecordContributorFormChanges("p1", form.Id, "c1", [new() { FormName = "Sales", CellName = units.CellName, Tuple = "Units", OriginalValue = "10", ModifiedValue = "33" }], []);
        service.SubmitForm("c1", "p1", form.Id, "c1", "done");
        // Approval by a1 comes before the export, which reads the approved new value.
        service.ApproveForm("a1", "p1", form.Id, "a1", "ok");
        // Starts TM1Server.Tm1StandIn from a model.json found five folders above the test output
        // folder; its port is used by the connection below.
        await using var tm1 = await TM1Server.Tm1StandIn.StartAsync(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/TM1Server/model.json")));
        var datasources = NSubstitute.Substitute.For<IDatasourceRepositoryService>();
        // For any connection id, the substitute repository returns the Planning connection
        // pointing at that port.
        NSubstitute.SubstituteExtensions.Returns(datasources.GetConnection<ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections.TM1StoredConnection>(NSubstitute.Arg.Any<string>()),
            new ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections.TM1StoredConnection { Id = "pa", FriendlyName = "Planning", System = "Planning", Enabled = true, Address = "127.0.0.1", Port = tm1.Port, Username = "admin", Password = "apple" });
        using var tm1Plugin = (ElneNia.SoltaRo.Plugin.TM1.Plugin.TM1ServiceProviderRw)new ElneNia.SoltaRo.Plugin.TM1.Plugin.TM1FactoryProviderRw().CreateServiceProvider(
            new ServiceCollection().AddSingleton(datasources).AddSingleton<ICWHarLoggingFactory>(new NullHarLoggingFactory()).BuildServiceProvider(), NullLogger.Instance);
        var host = NSubstitute.Substitute.For<IUserScopedPluginServiceProviderHostRw>();
        // The host substitute hands out the plugin's export_tm1_cube provider, matching the
        // ExportType the action names.
        NSubstitute.SubstituteExtensions.Returns(host.CreateExportProvider("export_tm1_cube"), tm1Plugin.CreateExportProvider("export_tm1_cube", NullLogger.Instance));

        var export = new ExportAction { DataModelName = "Sales", ExportType = "export_tm1_cube" };
        var bag = export.ExportMetadata.GetStorageBag("export_tm1_cube");
        // Maps the cube: Region from Form.Name (France here), Measure from Fields.Measure, and the
        // cell value from Data.NewValue.
        foreach (var (key, value) in new[] { ("ServerName", "Planning"), ("CubeName", "Sales"), ("DIM.Region", "Form.Name"), ("DIM.Measure", "Fields.Measure"), ("MeasureField", "Data.NewValue") })
            bag.SetProperty(key, value);
        var context = NSubstitute.Substitute.For<ITriggerContextInfo>();
        // The context substitute sets only ProjectId; no other member is given a value.
        NSubstitute.SubstituteExtensions.Returns(context.ProjectId, "p1");
        await export.ExecuteAction(context, new ServiceCollection().AddSingleton(host).AddSingleton<IDataCollectionService>(service).BuildServiceProvider(), NullLogger.Instance);

        var server = tm1Plugin.GetTM1Provider("Planning");
        var cell = new ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery.Tm1Tuple("Sales", false);
        // Each element is added against the Sales dimension list to address the France × Units
        // cell.
        foreach (var element in new[] { "France", "Units" }) cell.AddItem(server, server.GetCubeDimensionList("Sales"), element);
        // Expects 33, the approved new value, rather than the original 10.
        Assert.Equal(33d, Convert.ToDouble(server.GetCubeValue("Sales", cell)));
    }

    [Fact]
    public async Task ProjectRun_GivesEachBurstContactAFormThatKeepsItsInputCells_WhichIsDataCollectionWouldStrip()
    {
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        var workspace = new OnPremStaticWorkspaceLocator("ws1");
        var repository = new DataCollectionRepositoryService(workspace, storage, null, new NullAuditService(), new NullCustomerEventService());
        repository.SetProject(new Project { Id = "p1" });
        var contacts = new ContactRepositoryService(workspace, storage, new NullAuditService(), new NullCustomerEventService());
        contacts.SetContact(new SaveContactModel { Id = "c1", Name = "Ann" });
        contacts.SetContact(new SaveContactModel { Id = "c2", Name = "Bob" });
        var service = new DataCollectionService(repository, contacts, new AuthenticationRepositoryService(storage), new QueueRecorder(), new NullCustomerEventService(), null);
        // The engine's container also holds the data-collection service and a logger.
        var engine = new JobEngineTests.Engine(x => x.AddSingleton<IDataCollectionService>(service).AddSingleton<Microsoft.Extensions.Logging.ILogger>(NullLogger.Instance));
        var book = new Aspose.Cells.Workbook();
        book.Worksheets[0].Name = "Sales";
        book.Worksheets[0].Cells["B2"].PutValue(10);
        // A2 is left empty here; the job parameter writes each run's region into it below.
        book.Worksheets[0].Cells["C1"].Formula = "=RW_INPUT(B2:B2,\"Sales\",\"Region\",A:A)";
        book.Save(Path.Combine(engine.ReportFolder, "Sales.xlsx"));
        // Imports the saved workbook into the engine's network, and the result supplies the report
        // fields used by AddReport.
        var report = new SourceFileDescriptor(engine.Network.ImportFile("Sales.xlsx", null));
        // The designer's project: one form per contact, each burst set giving the contact's region.
        var save = new SaveDataCollectionModelRw { Id = "p1", Name = "Budget" };
        // The output name holds a variable token for Region, so each output is "Sales" plus its
        // region, for example "Sales North", which are the dictionary keys checked later.
        save.DistributionJob = new SaveJobModelRw { Id = "j1", Name = "Sales", OutputFileName = "Sales {\"VariableType\":\"VariableCodeParameter\",\"Parameter\":\"Region\"}",
            Parameters = [new SaveJobParameterModel { Name = "Region", AllowForBursting = true, Value = new SaveListValueModel(["North", "South"]) }] };
        // Each burst set ties one contact to one region: c1 to North and c2 to South.
        save.DistributionJob.Metadata.SetMetadata(new JobBurstStaticMetadata { BurstSets = [
            new() { ContactId = "c1", BurstParameters = [new() { Name = "Region", Value = new SaveListValueModel(["North"]) }] },
            new() { ContactId = "c2", BurstParameters = [new() { Name = "Region", Value = new SaveListValueModel(["South"]) }] }] });
        var project = new DataCollectionProjectModelRw(save, new());
        await project.DistributionJob.AddReport(new ReportFile { ProviderType = report.ProviderType, ProviderInstanceId = report.ProviderInstanceId, FileId = report.FileId, Path = report.Path, Filename = report.Filename, Name = "Sales" }, engine.SourceReports, engine.Host);
        // The region is written to A2, which RW_INPUT reads through A:A, so each form's single
        // input tuple is its region.
        project.DistributionJob.GetWorksheets().Single().AddParameter("Region").Location = "A2";
        var creator = new RuntimeJobCreatorFactory(new ContactService(contacts), engine.SourceReports, null, null, new PluginServiceProviderHostFactoryRw(engine.Services), new VariableService(null)).CreateInstance();
        // Runs the jobs, disposes the result database, and returns the project's forms keyed by
        // name without extension.
        async Task<Dictionary<string, InputForm>> Run(List<RuntimeJobV5> forms)
        {
            using var database = await engine.Run(forms.ToArray());
            return repository.GetInputForms("p1").ToDictionary(x => x.FormNameWithoutExtension);
        }

        // As RunProjectsDialog and the Refresh Forms action create the runs: without isDataCollection.
        var made = await Run(await creator.CreateRuntimeJobs(project.DistributionJob));
        // Each contact's form keeps its single input cell, and that cell carries the contact's
        // region.
        Assert.Equal(("c1", "North"), (made["Sales North"].ContactId, made["Sales North"].GetDataFrameItems().SystemFrame.CellValues.Single().Tuple));
        Assert.Equal(("c2", "South"), (made["Sales South"].ContactId, made["Sales South"].GetDataFrameItems().SystemFrame.CellValues.Single().Tuple));
        // isDataCollection would have all formulas removed, RW_INPUT too: the refreshed forms would have no input cells.
        made = await Run(await creator.CreateRuntimeJobs(project.DistributionJob, isDataCollection: true));
        // After the isDataCollection run, the North form is expected to have no input cells.
        Assert.Empty(made["Sales North"].GetDataFrameItems().SystemFrame.CellValues);
    }

    [Fact]
    public void Contact_EditingItsEmailApproverFlagOrApprovers_ShowsAsAChange()
    {
        var contacts = new ContactRepositoryService(new OnPremStaticWorkspaceLocator("ws1"),
            new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService()), new NullAuditService(), new NullCustomerEventService());
        // Stores a contact with an email and one approver, so each edit below changes a stored
        // value.
        contacts.SetContact(new SaveContactModel { Id = "c1", Name = "Ann", DataCollectionContact = { Email = "ann@example.com", Approvers = ["bob@example.com"] } });
        var service = new ContactService(contacts);

        // Each check reloads the contact, so every edit starts from an unchanged copy that reports
        // no changes.
        Assert.False(service.GetContact("c1").HasChanges);
        var contact = service.GetContact("c1");
        contact.SetEmail("ann@example.org");
        Assert.True(contact.HasChanges);
        contact = service.GetContact("c1");
        contact.SetApprover(true);
        Assert.True(contact.HasChanges);
        contact = service.GetContact("c1");
        contact.SetApprovers(["eve@example.com"]);
        Assert.True(contact.HasChanges);
    }

    /// <summary>
    /// Records states instead of routing them; RunQueue does nothing and returns a completed task.
    /// </summary>
    private class QueueRecorder : ITriggerRoutingService
    {
        public List<ITriggerStateInfo> States { get; } = new();
        public void Trigger(ITriggerStateInfo stateInfo) => States.Add(stateInfo);
        public Task RunQueue(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private class MemoryTriggerStorage : ITriggerStorageService
    {
        /// <summary>
        /// Bags are keyed by the project id concatenated directly with the storage id.
        /// </summary>
        private readonly Dictionary<string, SavePropertyStorageBag> _bags = new();

        /// <summary>
        /// Writes under project p1 only, storing LastRunTime as DateTime.ToString() in the current
        /// culture.
        /// </summary>
        public void Set(string storageId, DateTime lastRun)
        {
            var bag = GetStorageBag("p1", storageId);
            bag.SetProperty("LastRunTime", lastRun.ToString());
            SetStorageBag("p1", storageId, bag);
        }

        /// <summary>
        /// A missing key yields a new empty bag with the storage id. Each call wraps its own
        /// PropertyStorageBag, so a change shows only after SetStorageBag.
        /// </summary>
        public PropertyStorageBag GetStorageBag(string projectId, string storageId) =>
            new(_bags.TryGetValue(projectId + storageId, out var bag) ? bag : new SavePropertyStorageBag { Id = storageId });

        /// <summary>
        /// Stores the bag's save model, replacing any earlier entry under the same key.
        /// </summary>
        public void SetStorageBag(string projectId, string storageId, PropertyStorageBag storageBag) =>
            _bags[projectId + storageId] = storageBag.GetSaveModel();
    }

    /// <summary>
    /// Project p1 on a fresh repository with the form <paramref name="fileName"/>, whose B2 (<paramref name="value"/>) is the
    /// <paramref name="dataModel"/> input for the A2 member of <paramref name="axis"/>, given to c1 and the approvers.
    /// </summary>
    static (DataCollectionService, InputForm, MemoryStream) UploadForm(string fileName, string dataModel, string axis, string member, double value, List<string> approvers)
    {
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        var workspace = new OnPremStaticWorkspaceLocator("ws1");
        var events = new NullCustomerEventService();
        var repository = new DataCollectionRepositoryService(workspace, storage, null, new NullAuditService(), events);
        var service = new DataCollectionService(repository, new ContactRepositoryService(workspace, storage, new NullAuditService(), events),
            new AuthenticationRepositoryService(storage), new QueueRecorder(), events, null);
        var workbook = new Aspose.Cells.Workbook();
        workbook.Worksheets[0].Cells["A2"].PutValue(member);
        workbook.Worksheets[0].Cells["B2"].PutValue(value);
        // The same RW_INPUT shape as the web view tests: the dataModel input in B2, keyed by the
        // axis member read from column A.
        workbook.Worksheets[0].Cells["C1"].Formula = $"=RW_INPUT(B2:B2,\"{dataModel}\",\"{axis}\",A:A)";
        var file = new MemoryStream();
        workbook.Save(file, Aspose.Cells.SaveFormat.Xlsx);
        // Rewinds after saving, so RefreshInputForm reads the workbook from its start.
        file.Position = 0;
        repository.SetProject(new Project { Id = "p1" });
        service.RefreshInputForm("p1", null, fileName, file);
        // Single requires that the upload created exactly one form in the project.
        var form = repository.GetInputForms("p1").Single();
        // Assigns contact c1 and the given approvers, acting as owner.
        service.UpdateFormConfiguration("p1", form.Id, "c1", approvers, "owner");
        return (service, form, file);
    }
}
