/*
 * Context for a manually started automation, adding the id of the automation to run to the state
 * and project held by the base class.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ManualTrigger
{
    public class ManualTriggerContextInfo : BaseTriggerContextInfo
    {
        public ManualTriggerContextInfo(ITriggerStateInfo stateInfo, string projectId, string automationId) : base(stateInfo, projectId)
        {
            AutomationId = automationId;
        }

        public string AutomationId { get; set; }
    }
}
