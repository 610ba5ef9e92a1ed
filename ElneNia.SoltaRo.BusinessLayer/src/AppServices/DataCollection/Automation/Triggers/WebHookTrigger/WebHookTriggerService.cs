using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger
{
	public class WebHookTriggerService
	{
		private readonly ITriggerRoutingService _triggerRoutingService;

		public WebHookTriggerService(ITriggerRoutingService triggerRoutingService)
		{
			_triggerRoutingService = triggerRoutingService;
		}

		/// <summary>
		/// Queues a webhook trigger for the project; the automation tasks whose webhook trigger
		/// has this action name run with the call's parameters.
		/// </summary>
		public void RunWebHook(string projectId, string actionName, Dictionary<string, string> parameters)
		{
			_triggerRoutingService.Trigger(new WebHookTriggerStateInfo(projectId, actionName, parameters));
		}
	}
}
