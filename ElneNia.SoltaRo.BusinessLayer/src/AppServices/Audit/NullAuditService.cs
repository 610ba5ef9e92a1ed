/*
 * Audit service over a NullAuditServiceRepository. Logging is disabled there, so every context
 * call returns null and every log call writes nothing.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit
{
    public class NullAuditService : BaseAuditService
    {
        public NullAuditService() : base(new NullAuditServiceRepository())
        {
            HostingType = HostingTypeEnum.OnPrem;
            Application = ApplicationEnum.SoltaRo_Web;
        }
    }
}
