/*
 * Keeps an audit trail for one user session through the application data service. CreateSession
 * stores the session id in a field and creates the session row. UpdateSession and
 * RecordSessionActivity reuse that stored id, and EndSession marks the session closed and clears
 * the id. Each method returns early while no id is stored, so calls made before CreateSession or
 * after EndSession do nothing. Exceptions from the data service are logged, not rethrown.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry
{
    public class AuditCustomerUserSessionActivityService : IAuditCustomerUserSessionActivityService
    {
        /// <summary>
        /// Id of the session this instance audits. Null means no session is open, which turns the
        /// other methods into no-ops. One instance tracks one session at a time.
        /// </summary>
        private string _sessionId;
        private readonly IApplicationDataService _dataService;
        private readonly ILogger<IAuditCustomerUserSessionActivityService> _logger;

        public AuditCustomerUserSessionActivityService(IApplicationDataService dataService, ILogger<IAuditCustomerUserSessionActivityService> logger)
        {
            _dataService = dataService;
            _logger = logger;
        }

        public async Task CreateSession(IUserSession userSession)
        {
            try
            {
                // The id is stored before the create call, so it stays set even if that call
                // throws, and later updates still target it.
                _sessionId = userSession.SessionId;
                await _dataService.CreateAuditUserSession(_sessionId, userSession.RegistrationEmail);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, $"Failed to create audit session entry for '{userSession.UserName}'.");
            }
        }

        public async Task UpdateSession()
        {
            try
            {
                if (_sessionId == null) return;
                await _dataService.UpdateAuditUserSession(_sessionId);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, $"Failed to update audit session entry for session id '{_sessionId}'.");
            }
        }

        public async Task RecordSessionActivity(AuditUserSessionAreaEnum area, AuditUserSessionTypeEnum type, string identifier, string message)
        {
            try
            {
                if (_sessionId == null) return;
                // Both enums are written as their ToString names, not as numbers.
                await _dataService.CreateAuditUserSessionActivity(_sessionId, area.ToString(), type.ToString(), identifier,
                    message);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, $"Failed to update audit session entry for session id '{_sessionId}'.");
            }
        }

        public async Task EndSession()
        {
            try
            {
                if (_sessionId == null) return;
                // Passing true marks the session as ended. The id is cleared only after that write
                // succeeds, so after a failed close later calls still use it.
                await _dataService.UpdateAuditUserSession(_sessionId, true);
                _sessionId = null;
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, $"Failed to update audit session entry for session id '{_sessionId}'.");
            }
        }
    }
}
