/*
 * Contract for the authentication store. It covers upgrade steps for stored settings and accounts,
 * the sign-in mode with per-provider settings, permission sets, token issuing and validation, and
 * account management, including lockout and password reset.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using Microsoft.IdentityModel.Tokens;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Authentication;

/// <summary>
/// Stores how users sign in (the mode and each provider's settings), the permission sets and the
/// user accounts, and issues the app's JWTs. OnSecurityUpdated is raised when any of them change.
/// </summary>
public interface IAuthenticationRepositoryService
{
    event Action OnSecurityUpdated;

    void UpgradeToGenericOidcSettings(IOffice365OAuthRepositoryService office365OAuthRepositoryService);
    /// <summary>
    /// IsLegacyAdminAccountFound can be queried before calling UpgradeLegacyAdminAccount, which
    /// takes the user name to apply.
    /// </summary>
    bool IsLegacyAdminAccountFound();
    void UpgradeLegacyAdminAccount(string newUserName);

    AuthenticationType GetAuthenticationType();
    bool IsOidcAuthentication();
    IOidcAuthenticationSettings GetOidcSettings();
    void SetAuthenticationType(AuthenticationType authType, string adminEmailAddress);
    /// <summary>
    /// Provider settings are typed by the caller. The new() constraint allows an implementation to
    /// create a default T.
    /// </summary>
    T GetAuthenticationProviderSettings<T>(AuthenticationType authType) where T : new();
    void SetAuthenticationProviderSettings<T>(AuthenticationType authType, T authSettings);

    List<PermissionSet> GetPermissionSets();
    void CreatePermissionSet(string emailOrRole);
    void SetPermissionSet(PermissionSet permission);
    void DeletePermissionSet(string id);

    /// <summary>
    /// Builds a JwtSecurityToken from the given principal's claims. TokenValidationParameters is
    /// the Microsoft.IdentityModel type used when validating incoming tokens.
    /// </summary>
    JwtSecurityToken GetJwtSecurityToken(ClaimsPrincipal claimsPrincipal);
    TokenValidationParameters GetTokenValidationParameters();

    /// <summary>
    /// Accounts are addressed by a string id, and their metadata is read and written separately
    /// from the IApplicationUser record.
    /// </summary>
    SerializableMetadataModel GetAccountMetadata(string id);
    void SetAccountMetadata(string id, SerializableMetadataModel metadata);
    IApplicationUser GetAccount(string id);
    List<IApplicationUser> GetAccounts();
    void CreateAccount(IApplicationUser user);
    void SetAccount(IApplicationUser user);
    void DeleteAccount(string id);
    void UnlockAccount(string id);
    void ResetPassword(string id);
}
