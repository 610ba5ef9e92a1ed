using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ProjectStatusTrigger
{
    public class ProjectStatusTrigger : IDataCollectionTrigger
    {
        public ProjectStatusTrigger(ProjectStatusTriggerSaveModel saveModel)
        {
            StatusChangeTypes = saveModel.StatusChangeTypes.ToList();
        }

        public string TriggerTypeId => ProjectStatusTriggerSaveModel.StaticTriggerTypeId;

        public List<ProjectStatusTypeEnum> StatusChangeTypes { get; set; }

        public ITriggerSaveModel ToSaveModel()
        {
            return new ProjectStatusTriggerSaveModel()
            {
                StatusChangeTypes = StatusChangeTypes
            };
        }


        public string GetDescription()
        {
            if (!StatusChangeTypes.Any())
            {
                return "Project Status: Not specified...";
            }

            return $"Project Status: {StatusChangeTypes.Select(x => x.GetDisplayName()).ToDelimitedList(delimiter:", ")}";
        }

        public ITriggerContextInfo? CheckTrigger(string projectId, ITriggerStateInfo stateInfo, ITriggerStorageService triggerStorageService, ILogger logger)
        {
            if (stateInfo is not ProjectStatusTriggerStateInfo projectStatusTriggerStateInfo)
            {
                return null;
            }
            if (projectStatusTriggerStateInfo.ProjectId != projectId)
            {
                return null;
            }

            if (projectStatusTriggerStateInfo.StatusChangeType == ProjectStatusTypeEnum.Unknown)
            {
                return null;
            }
            if (StatusChangeTypes.Contains(projectStatusTriggerStateInfo.StatusChangeType))
            {
                return new ProjectStatusTriggerContextInfo(stateInfo, projectStatusTriggerStateInfo.ProjectId, projectStatusTriggerStateInfo.StatusChangeType);
            }

            return null;
        }

        public string GetDisplayName()
        {
            return "Project Status Trigger";
        }
    }
}
