/*
 * Supplies customer identity from the current user session. The customer id is read from the
 * session on every access, and the full customer account entry is available only when the session
 * is a multi-tenant user session.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model;
using ElneNia.SoltaRo.WebApp.Services.Authentication.IdentitySession;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.WebApp.Services.InstanceProvider
{
    public class CloudCustomerInfoProvider : ICustomerInfoProvider
    {
        private readonly ILogger<ICustomerInfoProvider> _logger;
        private readonly IUserSession _userSession;

        public string CustomerId
        {
            get
            {
                // Not cached, so it always reflects the session's current value.
                return _userSession.CustomerId;
            }
        }

        public CloudCustomerInfoProvider(
            IUserSession userSession,
            ILogger<ICustomerInfoProvider> logger)
        {
            _userSession = userSession;
            _logger = LogUtils.GetLoggerOrDefault<ICustomerInfoProvider>(logger);

            _logger.LogConstruction(this, null);
        }

        public CustomerAccountEntry GetCustomerInfo()
        {
            // The as-cast gives null for any other session type, so callers get null rather than
            // an exception.
            var multiTenantUserSession = _userSession as MultiTenantUserSession;

            return multiTenantUserSession?.CustomerAccountEntry;
        }
    }
}
