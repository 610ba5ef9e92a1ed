/*
 * Context for a one-off automation run. It carries the automation task from the state info,
 * alongside the state and project held by the base class. ToActivityServiceModel returns an
 * anonymous object with the trigger type, invoking contact, project and the task's save model.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ManualTrigger
{
    public class AdhocAutomationTriggerContextInfo : BaseTriggerContextInfo
    {
        public AdhocAutomationTriggerContextInfo(AdhocAutomationTriggerStateInfo stateInfo) : base(stateInfo, stateInfo.ProjectId)
        {
            AutomationTask = stateInfo.AutomationTask;
        }

        public AutomationTaskModel AutomationTask { get; set; }

        public override object ToActivityServiceModel()
        {
            // AutomationTask is converted to its save model here, so it must be non-null or this
            // call throws.
            return new
            {
                TriggerTypeId,
                InvokeContactId,
                ProjectId,
                AutomationTask = AutomationTask.ToSaveModel()
            };
        }
    }
}
