/*
 * Queued event for one webhook call. WebHookTrigger.CheckTrigger uses ProjectId to confine it to
 * one project and ActionName to select tasks. The invoker ids are empty, so the activity records
 * no contact or user.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger
{
	public class WebHookTriggerStateInfo : ITriggerStateInfo
	{
		public WebHookTriggerStateInfo(string projectId, string actionName, Dictionary<string, string> parameters)
		{
			ActionName = actionName;
			Parameters = parameters;
            ProjectId = projectId;
		}
        public string TriggerTypeId => WebHookTriggerSaveModel.StaticTriggerTypeId;
		public string InvokeContactId => string.Empty;
		public string InvokeUserAccountId => string.Empty;
		public string ActionName { get; }
		public Dictionary<string, string> Parameters { get; }
        public string ProjectId { get; }
    }
}
