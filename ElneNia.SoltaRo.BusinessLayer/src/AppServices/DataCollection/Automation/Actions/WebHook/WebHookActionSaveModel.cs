/*
 * Persisted form of the webhook action, holding the target URL. Its serialized name and action
 * type id use the same static string, and nothing here checks the URL; WebHookAction checks it
 * only when it runs.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.WebHook
{


    public class WebHookActionSaveModel : IActionSaveModel, ISerializableType
    {

        public static string StaticActionTypeId = "WebHookAction";

        public string SerializedName => StaticActionTypeId;

        public string ActionTypeId => StaticActionTypeId;

        public string WebhookUrl { get; set; }

    }
}
