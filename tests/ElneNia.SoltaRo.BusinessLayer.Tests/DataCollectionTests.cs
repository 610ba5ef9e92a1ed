using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger;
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
using Microsoft.Extensions.Logging.Abstractions;
using System.Net;
using System.Net.Sockets;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class DataCollectionTests
{
    [Fact]
    public void FormWorkflow_SubmitApproveRejectResubmitRecallAndLock_IsStoredWithTheProject()
    {
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        var repository = new DataCollectionRepositoryService(new OnPremStaticWorkspaceLocator("ws1"), storage, null, new NullAuditService(), new NullCustomerEventService());
        repository.SetProject(new Project { Id = "p1", ProjectStatus = ProjectStatusTypeEnum.Running });
        var first = new InputForm("a.xlsx", "c1");
        var second = new InputForm("b.xlsx", "c2");
        repository.SetInputForm("p1", first, true);
        repository.SetInputForm("p1", second, true);
        // Each step reads the stored form, changes it and stores it again, as the service does.
        InputForm Step(InputForm form, Action<InputForm> change)
        {
            var stored = repository.GetInputForm("p1", form.Id);
            change(stored);
            repository.SetInputForm("p1", stored, true);
            return repository.GetInputForm("p1", form.Id);
        }

        Assert.Equal(ProjectStatusTypeEnum.Running, repository.GetProject("p1").ProjectStatus);
        Assert.True(repository.GetInputForm("p1", first.Id).IsNotStarted);
        Step(first, f => f.SaveContributorModifications(new() { new() { CellName = "B2", ModifiedValue = "10" } }, new(), "c1"));
        Assert.True(Step(first, f => f.ContributorSubmitChanges("done", "c1")).IsSubmitted);
        Step(second, f => f.ContributorSubmitChanges("done", "c2"));
        Assert.Throws<Exception>(() => Step(first, f => f.ContributorSubmitChanges("again", "c1")));

        Assert.True(Step(first, f => f.Approve("ok", "owner")).IsApproved);
        var rejected = Step(second, f => f.Reject("fix it", "owner"));
        Assert.True(rejected.IsRejected && rejected.BelongsToContributor);
        Assert.True(Step(second, f => f.ContributorSubmitChanges("fixed", "c2")).IsSubmitted);
        var recalled = Step(second, f => f.RecallSubmittedFrame());
        Assert.True(recalled.BelongsToContributor && recalled.IsRejected);
        var reopened = Step(first, f => f.RecallApprovedFrame());
        Assert.True(reopened.BelongsToApprover && reopened.IsSubmitted);
        Step(first, f => f.SaveApproverModifications(new() { new() { CellName = "B2", Comment = "why?" } }, "owner"));
        Assert.Throws<Exception>(() => Step(first, f => f.RecallSubmittedFrame()));
        Assert.Equal(new[] { "a.xlsx", "b.xlsx" }, repository.GetInputForms("p1").Select(x => x.FormName));

        // A form is locked once at a time, until the lock is released.
        Assert.True(repository.TryCreateLock("p1", first.Id));
        Assert.False(repository.TryCreateLock("p1", first.Id));
        repository.ReleaseLock("p1", first.Id);
        Assert.True(repository.TryCreateLock("p1", first.Id));
    }

    [Fact]
    public async Task FormStatusTrigger_FiresItsWebHookAction_ForItsProjectAndStatusOnly()
    {
        var trigger = new FormStatusTrigger(new FormStatusTriggerSaveModel { StatusChangeTypes = { FormStatusChangeTypeEnum.Submitted } });
        var storage = new MemoryTriggerStorage();
        Assert.Null(trigger.CheckTrigger("p1", new FormStatusTriggerStateInfo("p1", "f1", FormStatusChangeTypeEnum.Approved, "c1"), storage, NullLogger.Instance));
        Assert.Null(trigger.CheckTrigger("p2", new FormStatusTriggerStateInfo("p1", "f1", FormStatusChangeTypeEnum.Submitted, "c1"), storage, NullLogger.Instance));
        var context = trigger.CheckTrigger("p1", new FormStatusTriggerStateInfo("p1", "f1", FormStatusChangeTypeEnum.Submitted, "c1"), storage, NullLogger.Instance);
        Assert.Equal("f1", Assert.IsType<FormStatusTriggerContextInfo>(context).InputFormId);
        Assert.Equal("c1", context.InvokeContactId);

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var received = listener.GetContextAsync();
        var action = new WebHookAction(new WebHookActionSaveModel { WebhookUrl = $"http://127.0.0.1:{port}/hook" });
        var services = new ServiceCollection().AddSingleton<ICWHarLoggingFactory>(new NullHarLoggingFactory()).BuildServiceProvider();

        var running = action.ExecuteAction(context, services, NullLogger.Instance);
        var call = await received;
        Assert.Equal("/hook", call.Request.Url!.AbsolutePath);
        call.Response.OutputStream.Write("ok"u8);
        call.Response.Close();
        Assert.Equal("ok", Assert.IsType<WebHookActionResultInfo>(await running).ResponseData);
    }

    [Fact]
    public void ScheduleTrigger_RunsWhenDueOnly()
    {
        var storage = new MemoryTriggerStorage();
        ScheduleTrigger Create(string cron, string id) => new(new ScheduleTriggerSaveModel { Frequency = cron, ScheduleType = ScheduleTypeEnum.Reoccurring, StorageId = id });
        var everyMinute = Create("* * * * *", "due");
        var yearly = Create("0 0 1 1 *", "later");

        // The first check only records a baseline.
        Assert.Null(everyMinute.CheckTrigger("p1", new ScheduleTriggerStateInfo(), storage, NullLogger.Instance));

        storage.Set("due", DateTime.Now.AddMinutes(-2));
        storage.Set("later", DateTime.Now.AddMinutes(-2));
        Assert.NotNull(everyMinute.CheckTrigger("p1", new ScheduleTriggerStateInfo(), storage, NullLogger.Instance));
        Assert.Null(yearly.CheckTrigger("p1", new ScheduleTriggerStateInfo(), storage, NullLogger.Instance));
        // The run was recorded, so the same minute does not fire twice.
        Assert.Null(everyMinute.CheckTrigger("p1", new ScheduleTriggerStateInfo(), storage, NullLogger.Instance));
    }

    [Fact]
    public void WebHook_QueuedByTheService_RightActionNameRunsWrongNameIsRefused()
    {
        var queue = new QueueRecorder();
        var service = new WebHookTriggerService(queue);
        var trigger = new WebHookTrigger(new WebHookTriggerSaveModel { ActionName = "refresh-key" });
        var parameters = new Dictionary<string, string> { ["period"] = "Jan" };

        service.RunWebHook("p1", "refresh-key", parameters);
        service.RunWebHook("p1", "wrong-key", parameters);
        var context = trigger.CheckTrigger("p1", queue.States[0], new MemoryTriggerStorage(), NullLogger.Instance);
        parameters["period"] = "Feb";
        Assert.Equal("Jan", Assert.IsType<WebHookTriggerContextInfo>(context).Parameters["period"]);
        Assert.Null(trigger.CheckTrigger("p1", queue.States[1], new MemoryTriggerStorage(), NullLogger.Instance));
        Assert.Null(trigger.CheckTrigger("p2", queue.States[0], new MemoryTriggerStorage(), NullLogger.Instance));
    }

    [Fact]
    public void ContributionAccess_StaysBehindTheServerLicence()
    {
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        using var licenseProvider = new OnPremServerLicenseProvider(new MachineHashServiceFactoryWithRepository(storage), new LicenseStorageServiceFactoryWithRepository(storage));
        var contributionAuthentication = new ContributionAuthenticationService(new NoWorkspaces(), null, licenseProvider);

        var licenseInfo = contributionAuthentication.GetContributionLicenseInfo();
        Assert.False(licenseInfo.HasContribution);
        Assert.Equal("A Contribution license is required.", Assert.Throws<Exception>(licenseInfo.CheckThrowAccess).Message);
    }

    private class NoWorkspaces : IWorkspaceServiceScopeProvider
    {
        public List<IServiceProvider> GetWorkspaceServiceProviders() => new();
        public IServiceProvider GetWorkspaceServiceProviderById(string workspaceId) => null;
    }

    private class QueueRecorder : ITriggerRoutingService
    {
        public List<ITriggerStateInfo> States { get; } = new();
        public void Trigger(ITriggerStateInfo stateInfo) => States.Add(stateInfo);
        public Task RunQueue(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private class MemoryTriggerStorage : ITriggerStorageService
    {
        private readonly Dictionary<string, SavePropertyStorageBag> _bags = new();

        public void Set(string storageId, DateTime lastRun)
        {
            var bag = GetStorageBag("p1", storageId);
            bag.SetProperty("LastRunTime", lastRun.ToString());
            SetStorageBag("p1", storageId, bag);
        }

        public PropertyStorageBag GetStorageBag(string projectId, string storageId) =>
            new(_bags.TryGetValue(projectId + storageId, out var bag) ? bag : new SavePropertyStorageBag { Id = storageId });

        public void SetStorageBag(string projectId, string storageId, PropertyStorageBag storageBag) =>
            _bags[projectId + storageId] = storageBag.GetSaveModel();
    }
}
