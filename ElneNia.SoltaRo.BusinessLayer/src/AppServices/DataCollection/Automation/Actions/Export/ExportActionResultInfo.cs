/*
 * Result marker for a finished export action, identified by the export action's type id rather
 * than by a trigger id of its own.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Export
{
    public class ExportActionResultInfo : IActionResultInfo
    {
        public string TriggerTypeId
        {
            get { return ExportActionSaveModel.StaticActionTypeId; }
        }
    }
}
