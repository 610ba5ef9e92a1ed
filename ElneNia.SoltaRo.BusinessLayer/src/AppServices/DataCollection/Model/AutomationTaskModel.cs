/*
 * Holds one automation, made of an id, a name, an enabled flag, a list of triggers and a single
 * action, and converts it to and from its save model. The save-model constructor maps each stored
 * trigger and the stored action to its runtime class by concrete type. ToSaveModel reverses that
 * by calling each object's own ToSaveModel. At run time CheckTriggers is given a state change and
 * returns the context of the first trigger that fires, or null.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Export;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Notification;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.RefreshForms;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.WebHook;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ManualTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ProjectStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.Utils.Static;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;

public class AutomationTaskModel
{
    /// <summary>
    /// Leaves Id, Name and ActionModel null and Triggers as an empty list.
    /// </summary>
    public AutomationTaskModel()
    {
    }

    /// <summary>
    /// Creates a disabled automation with a fresh id from Utility.CreateId, no triggers and no
    /// action.
    /// </summary>
    public AutomationTaskModel(string name)
    {
        Id = Utility.CreateId();
        Name = name;
    }

    public AutomationTaskModel(SaveAutomationTaskModel saveModel)
    {
        Id = saveModel.Id;
        Name = saveModel.Name;
        Enabled = saveModel.Enabled;
        // Null trigger save models are skipped and not kept in the list. An unknown
        // trigger type throws and fails the whole construction.
        Triggers = saveModel.Triggers.Select(CreateTrigger!).Where(x => x != null).ToList();
        // A null action save model gives a null ActionModel, and an action type not handled in
        // CreateAction throws.
        ActionModel = CreateAction(saveModel.Action);
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public bool Enabled { get; set; }
    public List<IDataCollectionTrigger> Triggers { get; set; } = new();
    public IDataCollectionAction ActionModel { get; set; }

    /// <summary>
    /// Returns null at once for a disabled automation. A manual run aimed at this project and this
    /// automation id returns a manual context before any configured trigger is checked, even when
    /// Triggers is empty. Otherwise only triggers whose TriggerTypeId equals the state's are asked,
    /// in list order, and the first non-null context wins. For example, with two schedule triggers
    /// where only the second fires, the second one's context is returned.
    /// </summary>
    public ITriggerContextInfo CheckTriggers(string projectId, ITriggerStateInfo stateInfo, ITriggerStorageService triggerStorageService, ILogger logger)
    {
        if (!Enabled)
        {
            return null;
        }

        if (stateInfo is ManualTriggerStateInfo manualTriggerStateInfo && manualTriggerStateInfo.ProjectId == projectId && manualTriggerStateInfo.AutomationId == Id)
        {
            return new ManualTriggerContextInfo(stateInfo, projectId, Id);
        }

        foreach (var trigger in Triggers.Where(x => x.TriggerTypeId == stateInfo.TriggerTypeId))
        {
            var result = trigger.CheckTrigger(projectId, stateInfo, triggerStorageService, logger);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// ActionModel must be set here, because its ToSaveModel is called directly. Triggers keep
    /// their list order.
    /// </summary>
    public SaveAutomationTaskModel ToSaveModel()
    {
        return new SaveAutomationTaskModel
        {
            Id = Id,
            Name = Name,
            Enabled = Enabled,
            Triggers = Triggers.Select(x => x.ToSaveModel()).ToList(),
            Action = ActionModel.ToSaveModel()
        };
    }

    /// <summary>
    /// Maps a stored trigger to its runtime class by its concrete save-model type. Four types are
    /// handled, null gives null, and any other type throws.
    /// </summary>
    private IDataCollectionTrigger CreateTrigger(ITriggerSaveModel saveModel)
    {
        if (saveModel == null)
        {
            return null;
        }

        switch (saveModel)
        {
            case FormStatusTriggerSaveModel model:
                return new FormStatusTrigger(model);
            case ProjectStatusTriggerSaveModel projectStatusTriggerSaveModel:
                return new ProjectStatusTrigger(projectStatusTriggerSaveModel);
            case ScheduleTriggerSaveModel scheduleTriggerSaveModel:
                return new ScheduleTrigger(scheduleTriggerSaveModel);
            case WebHookTriggerSaveModel webHookTriggerSaveModel:
                return new WebHookTrigger(webHookTriggerSaveModel);
        }

        throw new Exception("Unknown type");
    }

    /// <summary>
    /// Maps the stored action the same way: four types are handled, null gives null, and any other
    /// type throws.
    /// </summary>
    private IDataCollectionAction CreateAction(IActionSaveModel saveModel)
    {
        if (saveModel == null)
        {
            return null;
        }

        switch (saveModel)
        {
            case NotificationActionSaveModel model:
                return new NotificationAction(model);
            case WebHookActionSaveModel webHookActionSaveModel:
                return new WebHookAction(webHookActionSaveModel);
            case RefreshFormsActionSaveModel refreshFormsActionSaveModel:
                return new RefreshFormsAction(refreshFormsActionSaveModel);
            case ExportActionSaveModel exportActionSaveModel:
                return new ExportAction(exportActionSaveModel);
        }

        throw new Exception("Unknown type");
    }
}
