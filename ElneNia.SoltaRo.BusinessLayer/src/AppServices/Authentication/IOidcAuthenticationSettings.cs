using System.Collections.Generic;
using System.Security.Claims;
using ElneNia.SoltaRo.Plugin.Common.Application.Oidc;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Authentication;

/// <summary>
/// Settings of an OpenID Connect provider (Microsoft, Google or a custom one) and the claims that
/// carry the user's id, e-mail, name and roles.
/// </summary>
public interface IOidcAuthenticationSettings
{
    string Authority { get; set; }
    string UidClaim { get; set; }
    string EmailClaim { get; set; }
    string RoleClaim { get; set; }
    string NameClaim { get; set; }
    List<string> Scopes { get; set; }
    string ClientId { get; set; }
    string TenantId { get; set; }
    string ClientSecret { get; set; }

    UserInfoSettings GetUserSettingsFromClaims(ClaimsPrincipal claimsPrincipal);

    void Validate();
}
