/*
 * Describes one form status change event: the project, the input form, the kind of change and the
 * contact who caused it. FormStatusTrigger receives it as ITriggerStateInfo and matches it by
 * type, project id and change type, ignoring Unknown changes.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger
{
    public class FormStatusTriggerStateInfo : ITriggerStateInfo
    {
        public FormStatusTriggerStateInfo(string projectId, string inputFormId, FormStatusChangeTypeEnum formStatusChangeType, string invokeContactId)
        {
            InvokeContactId = invokeContactId;
            ProjectId = projectId;
            InputFormId = inputFormId;
            StatusChangeType = formStatusChangeType;

        }

        public string TriggerTypeId => FormStatusTriggerSaveModel.StaticTriggerTypeId;

        public string InvokeContactId { get; }

        /// <summary>
        /// Always empty, because this event keeps only a contact id and no user account id.
        /// </summary>
        public string InvokeUserAccountId => string.Empty;

        public string ProjectId { get; }

        public string InputFormId { get; }

        public FormStatusChangeTypeEnum StatusChangeType { get; }
    }
}
