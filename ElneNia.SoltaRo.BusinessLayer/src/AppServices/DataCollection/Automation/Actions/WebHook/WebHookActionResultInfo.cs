/*
 * Result of a webhook run, holding the response body as text; its type id is the webhook action's
 * id.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.WebHook
{
    public class WebHookActionResultInfo : IActionResultInfo
    {
        public string TriggerTypeId => WebHookActionSaveModel.StaticActionTypeId;

        public string ResponseData { get; set; }
    }
}
