using System.Security.Claims;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.WebApp.Services.Authentication.IdentitySession;

namespace ElneNia.SoltaRo.WebApp.Controllers;

/// <summary>
/// Helpers for the API controllers.
/// </summary>
public static class ApiUtils
{
    /// <summary>
    /// Fills the request's user session from the caller's bearer-token identity: on-prem the
    /// account and workspace of the signed-in user, in the cloud the customer user.
    /// </summary>
    public static async Task PopulateUserSessionFromApiCall(ClaimsPrincipal user, IUserSession userSession)
    {
        switch (userSession)
        {
            case SingleTenantUserSession singleTenantUserSession:
                await singleTenantUserSession.AuthenticateUser(user);
                break;
            case MultiTenantUserSession multiTenantUserSession:
                await multiTenantUserSession.Initialize(user);
                break;
        }
    }
}
