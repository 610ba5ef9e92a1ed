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
        /// A manual start has no save model; the type id is a literal here, as for the adhoc
        /// trigger.
        /// </summary>
        public string TriggerTypeId => "ManualTrigger";

        /// <summary>
        /// Started by a user account, so the contact id is always empty.
        /// </summary>
        public string InvokeContactId => string.Empty;

        public string InvokeUserAccountId { get; }

        public string ProjectId { get; }

        public string AutomationId { get; }
    }
}
