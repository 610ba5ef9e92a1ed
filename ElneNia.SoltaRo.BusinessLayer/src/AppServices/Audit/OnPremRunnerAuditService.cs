/*
 * On-premises runner audit service. Its OnPrem hosting makes entries report CustomerId as N/A, and
 * the base constructor's start entry precedes these assignments.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit
{
    public class OnPremRunnerAuditService:BaseAuditService
    {
        public OnPremRunnerAuditService(IAuditServiceRepository auditServiceRepository):base(auditServiceRepository)
        {
            HostingType = HostingTypeEnum.OnPrem;
            Application = ApplicationEnum.SoltaRo_Runner;
        }
    }
}
