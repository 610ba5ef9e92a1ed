/*
 * Persisted settings of a project status trigger: the project statuses it reacts to. A new model
 * starts with an empty list rather than null, and ProjectStatusTrigger copies that list, so an
 * empty list matches no event.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ProjectStatusTrigger
{
    public class ProjectStatusTriggerSaveModel : ITriggerSaveModel, ISerializableType
    {
        public static string StaticTriggerTypeId = "ProjectStatusTrigger";

        public string SerializedName => StaticTriggerTypeId;

        public string TriggerTypeId => StaticTriggerTypeId;

        public List<ProjectStatusTypeEnum> StatusChangeTypes { get; set; } = new();
    }
}
