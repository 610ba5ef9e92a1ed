/*
 * Persisted settings of a form status trigger: the list of status change types it reacts to.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger
{
    public class FormStatusTriggerSaveModel : ITriggerSaveModel, ISerializableType
    {
        public static string StaticTriggerTypeId = "FormStatusTrigger";

        public string SerializedName => StaticTriggerTypeId;

        public string TriggerTypeId => StaticTriggerTypeId;

        /// <summary>
        /// A new model starts with an empty list, not null. FormStatusTrigger copies this list in
        /// its constructor, so an empty list produces a trigger that matches no event.
        /// </summary>
        public List<FormStatusChangeTypeEnum> StatusChangeTypes { get; set; } = new();
    }
}
