using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ManualTrigger
{
    public class ManualTriggerStateInfo : ITriggerStateInfo
    {
        public ManualTriggerStateInfo(string projectId, string automationId,string invokeUserAccountId)
        {
            InvokeUserAccountId = invokeUserAccountId;
            ProjectId = projectId;
            AutomationId = automationId;
        }

        /// <summary>
        /// Reports the webhook trigger's type id, so anything matching on TriggerTypeId treats a
        /// manual start as a webhook trigger.
        /// </summary>
        public string TriggerTypeId => WebHookTriggerSaveModel.StaticTriggerTypeId;

        /// <summary>
        /// Started by a user account, so the contact id is always empty.
        /// </summary>
        public string InvokeContactId => string.Empty;

        public string InvokeUserAccountId { get; }

        public string ProjectId { get; }

        public string AutomationId { get; }
    }
}
