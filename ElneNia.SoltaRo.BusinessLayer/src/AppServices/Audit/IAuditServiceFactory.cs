/*
 * Contract that hands out an IAuditService instance.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit
{
    public interface IAuditServiceFactory
    {
        IAuditService GetAuditService();
    }
}
