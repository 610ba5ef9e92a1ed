/*
 * Describes one project status change: the new status, the project and the user account that
 * caused it. ProjectStatusTrigger matches it by type, project id and status, ignoring Unknown. The
 * constructor takes the status first, before the project id.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ProjectStatusTrigger
{
    public class ProjectStatusTriggerStateInfo : ITriggerStateInfo
    {
        public ProjectStatusTriggerStateInfo(ProjectStatusTypeEnum projectStatusChangeType, string projectId, string invokeUserAccountId)
        {
            InvokeUserAccountId = invokeUserAccountId;
            ProjectId = projectId;
            StatusChangeType = projectStatusChangeType;
        }

        public string TriggerTypeId => ProjectStatusTriggerSaveModel.StaticTriggerTypeId;

        /// <summary>
        /// Always empty, because this event keeps only a user account id and no contact id.
        /// </summary>
        public string InvokeContactId => string.Empty;

        public string InvokeUserAccountId { get; }

        public string ProjectId { get; }

        public ProjectStatusTypeEnum StatusChangeType { get; }

    }
}
