/*
 * Stored form of ExportAction, which copies these fields in its constructor and rebuilds them in
 * ToSaveModel. SerializedName and ActionTypeId both return StaticActionTypeId, so the serializer's
 * type name and the action type are the same string.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Export
{
    public class ExportActionSaveModel : IActionSaveModel, ISerializableType
    {
        public static string StaticActionTypeId = "ExportAction";

        public string SerializedName
        {
            get { return StaticActionTypeId; }
        }

        public string ActionTypeId
        {
            get { return StaticActionTypeId; }
        }

        /// <summary>
        /// One storage bag per export type; ExportAction wraps this list in a PropertyStorage.
        /// </summary>
        public List<SavePropertyStorageBag> ExportMetadata { get; set; } = new List<SavePropertyStorageBag>();
        
        public string DataModelName { get; set; }

        public string ExportType { get; set; }

        public bool IncludeUnapprovedData { get; set; }
    }
}
