/*
 * Multitenant runner audit service that sets HostingType and Application. The base constructor has
 * already written its start entry before these are set.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit
{
    public class MultiTenantAuditService:BaseAuditService
    {
        public MultiTenantAuditService(IAuditServiceRepository auditServiceRepository): base(auditServiceRepository)
        {
            HostingType = HostingTypeEnum.Multitenant;
            Application = ApplicationEnum.SoltaRo_Runner;
        }
    }
}
