/*
 * Fires a task when a queued webhook call targets the same project and carries exactly this
 * ActionName, using ordinal string equality. The call's parameters are copied into a new
 * dictionary for the context. Since RunQueue offers every event to every running project, the
 * ProjectId check keeps one project's webhook from firing tasks elsewhere.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using System.Linq;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger
{
	public class WebHookTrigger : IDataCollectionTrigger
	{
		public WebHookTrigger(WebHookTriggerSaveModel saveModel)
		{
			ActionName = saveModel.ActionName;
		}
		public string TriggerTypeId => WebHookTriggerSaveModel.StaticTriggerTypeId;
		public string ActionName { get; set; }

		public ITriggerSaveModel ToSaveModel()
		{
			return new WebHookTriggerSaveModel
			{
				ActionName = ActionName
			};
		}
		public string GetDescription()
		{
			if (string.IsNullOrEmpty(ActionName))
			{
				return "Webhook: Not specified...";
			}
			return "Webhook: " + ActionName;
		}
		public string GetDisplayName()
		{
			return "Webhook Trigger";
		}

		public ITriggerContextInfo CheckTrigger(string projectId, ITriggerStateInfo stateInfo, ITriggerStorageService triggerStorageService, ILogger logger)
		{
			if (stateInfo is not WebHookTriggerStateInfo webHookTriggerState)
			{
				return null;
			}

            if (webHookTriggerState.ProjectId != projectId)
            {
                return null;
            }

            // Two nulls compare equal, so a trigger with no action name matches a call that passes
            // none.
            if (webHookTriggerState.ActionName == ActionName)
			{

				return new WebHookTriggerContextInfo(stateInfo, projectId, ActionName, webHookTriggerState.Parameters.ToDictionary(x => x.Key, x => x.Value));
			}
			return null;
		}
	}
}
