/*
 * Implements the session audit interface with methods that do nothing and return already-completed
 * tasks, so dependent code can run with auditing switched off. It keeps no session id and touches
 * no data service.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry
{
    public class NullAuditCustomerUserSessionActivityService : IAuditCustomerUserSessionActivityService
    {
        /// <summary>
        /// The session argument is ignored, so later calls have no id to act on.
        /// </summary>
        public Task CreateSession(IUserSession userSessionSessionId)
        {
            return Task.CompletedTask;
        }

        public Task UpdateSession()
        {
            return Task.CompletedTask;
        }

        public Task RecordSessionActivity(AuditUserSessionAreaEnum area, AuditUserSessionTypeEnum type, string identifier, string message)
        {
            return Task.CompletedTask;
        }

        public Task EndSession()
        {
            return Task.CompletedTask;
        }
    }
}
