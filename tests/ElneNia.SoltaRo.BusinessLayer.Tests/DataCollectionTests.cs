using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class DataCollectionTests
{
    [Fact]
    public void FormWorkflow_SubmitApproveRejectResubmitRecall()
    {
        var values = new List<TupleValue> { new() { CellName = "B2", ModifiedValue = "10" } };
        var first = new InputForm("a.xlsx", "c1");
        var second = new InputForm("b.xlsx", "c2");
        Assert.True(first.IsNotStarted);

        first.SaveContributorModifications(values, new(), "c1");
        first.ContributorSubmitChanges("done", "c1");
        second.ContributorSubmitChanges("done", "c2");
        Assert.True(first.IsSubmitted && first.BelongsToApprover);
        Assert.Throws<Exception>(() => first.ContributorSubmitChanges("again", "c1"));

        first.Approve("ok", "owner");
        second.Reject("fix it", "owner");
        Assert.True(first.IsApproved);
        Assert.True(second.IsRejected && second.BelongsToContributor);

        second.ContributorSubmitChanges("fixed", "c2");
        Assert.True(second.IsSubmitted);
        second.RecallSubmittedFrame();
        Assert.True(second.BelongsToContributor && second.IsRejected);

        first.RecallApprovedFrame();
        Assert.True(first.BelongsToApprover && first.IsSubmitted);
        first.SaveApproverModifications(new() { new() { CellName = "B2", Comment = "why?" } }, "owner");
        Assert.Throws<Exception>(() => first.RecallSubmittedFrame());
    }

    [Fact]
    public void FormStatusTrigger_MatchesItsProjectAndStatusOnly()
    {
        var trigger = new FormStatusTrigger(new FormStatusTriggerSaveModel { StatusChangeTypes = { FormStatusChangeTypeEnum.Submitted } });
        var storage = new MemoryTriggerStorage();

        var context = trigger.CheckTrigger("p1", new FormStatusTriggerStateInfo("p1", "f1", FormStatusChangeTypeEnum.Submitted, "c1"), storage, NullLogger.Instance);
        Assert.Equal("f1", Assert.IsType<FormStatusTriggerContextInfo>(context).InputFormId);
        Assert.Equal("c1", context.InvokeContactId);
        Assert.Null(trigger.CheckTrigger("p1", new FormStatusTriggerStateInfo("p1", "f1", FormStatusChangeTypeEnum.Approved, "c1"), storage, NullLogger.Instance));
        Assert.Null(trigger.CheckTrigger("p2", new FormStatusTriggerStateInfo("p1", "f1", FormStatusChangeTypeEnum.Submitted, "c1"), storage, NullLogger.Instance));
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
    public void WebHookTrigger_RightNameRunsWrongNameIsRefused()
    {
        var trigger = new WebHookTrigger(new WebHookTriggerSaveModel { ActionName = "refresh-key" });
        var parameters = new Dictionary<string, string> { ["period"] = "Jan" };

        var context = trigger.CheckTrigger("p1", new WebHookTriggerStateInfo("p1", "refresh-key", parameters), new MemoryTriggerStorage(), NullLogger.Instance);
        parameters["period"] = "Feb";
        Assert.Equal("Jan", Assert.IsType<WebHookTriggerContextInfo>(context).Parameters["period"]);
        Assert.Null(trigger.CheckTrigger("p1", new WebHookTriggerStateInfo("p1", "wrong-key", parameters), new MemoryTriggerStorage(), NullLogger.Instance));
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
