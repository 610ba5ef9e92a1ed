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
		/// Has no body. Nothing is queued through this method.
		/// </summary>
		public void RunWebHook(string actionName)
		{
		}
	}
}
