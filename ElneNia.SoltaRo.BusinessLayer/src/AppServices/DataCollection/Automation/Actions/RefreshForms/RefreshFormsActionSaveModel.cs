/*
 * Persisted form of the refresh-forms action. It stores no settings, and its serialized name and
 * action type id both come from the same static string.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.RefreshForms
{
    public class RefreshFormsActionSaveModel : IActionSaveModel, ISerializableType
    {

        public static string StaticActionTypeId = "RefreshFormsAction";

        public string SerializedName => StaticActionTypeId;

        public string ActionTypeId => StaticActionTypeId;

    }
}
