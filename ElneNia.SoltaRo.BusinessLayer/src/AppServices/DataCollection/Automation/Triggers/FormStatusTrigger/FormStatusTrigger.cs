using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger
{
    public class FormStatusTrigger : IDataCollectionTrigger
    {
        public FormStatusTrigger(FormStatusTriggerSaveModel saveModel)
        {
            StatusChangeTypes = saveModel.StatusChangeTypes.ToList();
        }

        public string TriggerTypeId => FormStatusTriggerSaveModel.StaticTriggerTypeId;

        public List<FormStatusChangeTypeEnum> StatusChangeTypes { get; set; }

        public ITriggerSaveModel ToSaveModel()
        {
            return new FormStatusTriggerSaveModel()
            {
                StatusChangeTypes = StatusChangeTypes
            };
        }

        public string GetDescription()
        {
            if (!StatusChangeTypes.Any())
            {
                return "Workflow: Not specified...";
            }

            return $"Workflow: {StatusChangeTypes.Select(x => x.GetDisplayName()).ToDelimitedList(delimiter:", ")}";
        }

        public ITriggerContextInfo? CheckTrigger(string projectId, ITriggerStateInfo stateInfo, ITriggerStorageService triggerStorageService, ILogger logger)
        {
            if (stateInfo is not FormStatusTriggerStateInfo formStateInfo)
            {
                return null;
            }
            if (formStateInfo.ProjectId != projectId)
            {
                return null;
            }
            if (formStateInfo.StatusChangeType == FormStatusChangeTypeEnum.Unknown)
            {
                return null;
            }
            if (StatusChangeTypes.Contains(formStateInfo.StatusChangeType))
            {
                return new FormStatusTriggerContextInfo(stateInfo, formStateInfo.ProjectId, formStateInfo.StatusChangeType, formStateInfo.InputFormId);
            }
            return null;
        }

        public string GetDisplayName()
        {
            return "Workflow Trigger";
        }
    }
}
