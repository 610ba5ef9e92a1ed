/*
 * Carries one contact's part of a notification run: the input forms, the contact id and model, and
 * the outcome. IsSuccess starts false and Exception starts as an empty string.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Notification
{
    public class NotificationDistributionTask
    {
        public List<InputForm> InputForms { get; set; }

        public string ContactId { get; set; }

        public string Exception { get; set; } = string.Empty;

        public bool IsSuccess { get; set; }

        public SaveContactModel ContactModel { get; set; }
    }
}
