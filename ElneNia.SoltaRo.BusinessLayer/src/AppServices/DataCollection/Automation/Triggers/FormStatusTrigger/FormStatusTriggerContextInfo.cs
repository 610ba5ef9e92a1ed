/*
 * Context produced when a form status trigger matches. Along with the state and project kept by
 * the base class, it records which status change occurred and on which input form, so later steps
 * can read them.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger
{
    public class FormStatusTriggerContextInfo : BaseTriggerContextInfo
    {
        public FormStatusTriggerContextInfo(ITriggerStateInfo stateInfo, string projectId, FormStatusChangeTypeEnum statusChangeType, string inputFormId) : base(stateInfo, projectId)
        {
            StatusChangeType = statusChangeType;
            InputFormId = inputFormId;
        }

        public FormStatusChangeTypeEnum StatusChangeType { get; }
        public string InputFormId { get; }
    }
}
