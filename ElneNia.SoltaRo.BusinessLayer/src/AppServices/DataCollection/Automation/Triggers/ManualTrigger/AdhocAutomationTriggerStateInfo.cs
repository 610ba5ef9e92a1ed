/*
 * Records a request to run an automation task once for a project, started by a user account. The
 * trigger type id is a literal string, and the contact id is always empty because only the user
 * account id is kept.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ManualTrigger
{
    public class AdhocAutomationTriggerStateInfo : ITriggerStateInfo
    {
        public AdhocAutomationTriggerStateInfo(string projectId, AutomationTaskModel automationTask, string invokeUserAccountId)
        {
            InvokeUserAccountId = invokeUserAccountId;
            ProjectId = projectId;
            AutomationTask = automationTask;
        }

        public string TriggerTypeId => "AdhocAutomationTrigger";

        public string InvokeContactId => string.Empty;

        public string InvokeUserAccountId { get; }

        public string ProjectId { get; }

        public AutomationTaskModel AutomationTask { get; }
    }
}
