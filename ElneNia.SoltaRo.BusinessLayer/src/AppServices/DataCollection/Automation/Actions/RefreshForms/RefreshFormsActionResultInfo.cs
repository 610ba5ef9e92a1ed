/*
 * Result of a refresh-forms run; it holds only the action's type id, reported as TriggerTypeId.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.RefreshForms
{
    public class RefreshFormsActionResultInfo : IActionResultInfo
    {
        public string TriggerTypeId => RefreshFormsActionSaveModel.StaticActionTypeId;
    }
}
