/*
 * Declares audit calls for a user session: CreateSession takes an IUserSession, while
 * UpdateSession, EndSession and activity records carry no session id.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry
{
    public interface IAuditCustomerUserSessionActivityService
    {
        Task CreateSession(IUserSession userSession);

        Task UpdateSession();

        Task RecordSessionActivity(AuditUserSessionAreaEnum area, AuditUserSessionTypeEnum type, string identifier, string message);

        Task EndSession();
    }
}
