/*
 * Persisted form of a webhook trigger; SerializedName and TriggerTypeId both return
 * StaticTriggerTypeId, the same id WebHookTrigger and WebHookTriggerStateInfo report.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger
{
	public class WebHookTriggerSaveModel : ITriggerSaveModel
	{
		public static string StaticTriggerTypeId = "WebHookTrigger";

		public WebHookTriggerSaveModel()
		{
		}

		public string SerializedName => StaticTriggerTypeId;
		public string TriggerTypeId => StaticTriggerTypeId;
		public string ActionName { get; set; }
	}
}
