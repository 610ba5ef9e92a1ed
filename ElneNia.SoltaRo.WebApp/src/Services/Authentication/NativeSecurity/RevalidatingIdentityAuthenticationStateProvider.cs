/*
 * Keeps a Blazor Server circuit's authentication state valid by rechecking it periodically against
 * stored user data. Each check opens its own service scope and asks the authentication repository
 * which scheme is active. It then compares the security stamp in the principal's claims with the
 * stored stamp, reading the account from the repository for OIDC and through UserManager for
 * native logins. When a check returns false, the base provider replaces the circuit's state with
 * an anonymous user.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Oidc;
using System;
using System.Linq;
using System.Security;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Authentication.NativeSecurity
{
    // This is a server-side AuthenticationStateProvider that revalidates the security stamp for the connected user
    // every 30 minutes an interactive circuit is connected.
    public class RevalidatingIdentityAuthenticationStateProvider<TUser> : RevalidatingServerAuthenticationStateProvider where TUser : class
    {
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Supplies the claim type under which the security stamp is read from the principal.
        /// </summary>
        private readonly IdentityOptions _options;

        public RevalidatingIdentityAuthenticationStateProvider(
            ILoggerFactory loggerFactory,
            IServiceScopeFactory scopeFactory,
            IOptions<IdentityOptions> optionsAccessor)
            : base(loggerFactory)
        {
            _scopeFactory = scopeFactory;
            _options = optionsAccessor.Value;
        }

        /// <summary>
        /// The base class calls ValidateAuthenticationStateAsync on this schedule while the circuit
        /// is connected.
        /// </summary>
        protected override TimeSpan RevalidationInterval => TimeSpan.FromMinutes(30);

        protected async override Task<bool> ValidateAuthenticationStateAsync(
            AuthenticationState authenticationState, CancellationToken cancellationToken)
        {
            // Get the user manager from a new scope to ensure it fetches fresh data
            var scope = _scopeFactory.CreateScope();
            try
            {
                var authenticationRepositoryService = scope.ServiceProvider.GetRequiredService<IAuthenticationRepositoryService>();
                var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TUser>>();
                var authenticationType = authenticationRepositoryService.GetAuthenticationType();

                // The OIDC check is tried first, so Native applies only when OIDC is off; any
                // other authentication type fails validation.
                if (authenticationRepositoryService.IsOidcAuthentication())
                {
                    return await ValidateOidcSecurityStampAsync(authenticationState.User, userManager, authenticationRepositoryService);
                }
                else if (authenticationType == AuthenticationType.Native)
                {
                    return await ValidateNativeSecurityStampAsync(authenticationState.User, userManager);
                }

                return false;
            }
            finally
            {
                // The scope is disposed asynchronously when it supports that, so services that
                // implement only IAsyncDisposable are released without error.
                if (scope is IAsyncDisposable asyncDisposable)
                {
                    await asyncDisposable.DisposeAsync();
                }
                else
                {
                    scope.Dispose();
                }
            }
        }

        /// <summary>
        /// Resolves the user from the principal through UserManager and returns false when none is
        /// found. A store without security stamps accepts any found user. Otherwise the claim must
        /// equal the stored stamp, so a claim of S1 against a stored S2 returns false.
        /// </summary>
        private async Task<bool> ValidateNativeSecurityStampAsync(ClaimsPrincipal authenticationStateUser, UserManager<TUser> userManager)
        {
            var user = await userManager.GetUserAsync(authenticationStateUser);
            if (user is null)
            {
                return false;
            }

            if (!userManager.SupportsUserSecurityStamp)
            {
                return true;
            }
            var principalStamp = authenticationStateUser.FindFirstValue(_options.ClaimsIdentity.SecurityStampClaimType);
            var userStamp = await userManager.GetSecurityStampAsync(user);
            return principalStamp == userStamp;
        }

        /// <summary>
        /// Runs synchronously despite returning a Task. It reads the uid from the claims through
        /// the OIDC settings and finds the account whose UID equals it exactly. UserManager is
        /// asked only whether stamps are supported; the stamp compared is the account's own
        /// SecurityStamp.
        /// </summary>
        private Task<bool> ValidateOidcSecurityStampAsync(ClaimsPrincipal principal, UserManager<TUser> userManager, IAuthenticationRepositoryService authenticationRepositoryService)
        {
            var oidcSettings = authenticationRepositoryService.GetOidcSettings();
            var userInfo = oidcSettings.GetUserSettingsFromClaims(principal);

            // A principal without a uid fails at once and is never looked up among the accounts.
            if (string.IsNullOrEmpty(userInfo.Uid))
            {
                return Task.FromResult(false);
            }

            var user = authenticationRepositoryService.GetAccounts().FirstOrDefault(x => x.UID == userInfo.Uid);

            if (user is null)
            {
                return Task.FromResult(false);
            }
            if (!userManager.SupportsUserSecurityStamp)
            {
                return Task.FromResult(true);
            }
            var principalStamp = principal.FindFirstValue(_options.ClaimsIdentity.SecurityStampClaimType);
            var userStamp = user.SecurityStamp;
            return Task.FromResult(principalStamp == userStamp);
        }
    }
}
