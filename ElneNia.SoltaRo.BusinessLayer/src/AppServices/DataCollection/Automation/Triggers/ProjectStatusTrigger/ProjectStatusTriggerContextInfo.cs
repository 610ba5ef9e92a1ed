/*
 * Context produced when a project status trigger matches. On top of the base class's state and
 * project, it holds the project status that matched.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ProjectStatusTrigger
{
    public class ProjectStatusTriggerContextInfo : BaseTriggerContextInfo
    {
        public ProjectStatusTriggerContextInfo(ITriggerStateInfo stateInfo, string projectId, ProjectStatusTypeEnum statusChangeType) : base(stateInfo, projectId)
        {
            StatusChangeType = statusChangeType;
        }

        public ProjectStatusTypeEnum StatusChangeType { get; }
    }
}
