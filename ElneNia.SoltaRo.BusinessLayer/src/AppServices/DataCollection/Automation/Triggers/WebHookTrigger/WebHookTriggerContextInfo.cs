/*
 * Context handed to the action when a webhook trigger fires, adding the matched action name and
 * the copied call parameters to the base project and state data.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger
{

	public class WebHookTriggerContextInfo : BaseTriggerContextInfo
	{
		public WebHookTriggerContextInfo(ITriggerStateInfo stateInfo, string projectId, string actionName, Dictionary<string, string> parameters) : base(stateInfo, projectId)
		{
			ActionName = actionName;
			Parameters = parameters;
		}
		public string ActionName { get; }
		public Dictionary<string, string> Parameters { get; }
	}
}
