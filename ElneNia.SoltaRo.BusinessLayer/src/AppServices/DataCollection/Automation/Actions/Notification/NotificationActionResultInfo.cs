/*
 * Result marker for a notification action; TriggerTypeId reports the notification action's type
 * id, taken from NotificationActionSaveModel.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Notification
{
    public class NotificationActionResultInfo: IActionResultInfo
    {
        public string TriggerTypeId
        {
            get { return NotificationActionSaveModel.StaticActionTypeId; }
        }
    }
}
