/*
 * Serves ASP.NET Core Identity's user store interfaces from the accounts held by the
 * authentication repository. Create, update and delete hand the whole user object to the
 * repository and always report success. Lookups by name or e-mail scan the repository's full
 * account list and compare without regard to case. Every other member only reads or writes a
 * property of the user object in memory. Such changes are not written back to the repository until
 * UpdateAsync passes the user to SetAccount, so UserManager's usual pattern of setting a value and
 * then updating the user is what makes them last.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;

namespace ElneNia.SoltaRo.WebApp.Services.Authentication.NativeSecurity;

/// <summary>
/// The identity user store of the app: the accounts of the authentication repository, found by
/// id, name or e-mail (case-insensitive), with their password hash, security stamp and lockout.
/// </summary>
public class CustomUserStore : IUserPasswordStore<IApplicationUser>, IUserEmailStore<IApplicationUser>,
    IUserSecurityStampStore<IApplicationUser>, IUserLockoutStore<IApplicationUser>
{
    /// <summary>
    /// This is the only place this store reads or writes accounts; the store keeps no cache of its
    /// own.
    /// </summary>
    private readonly IAuthenticationRepositoryService _authenticationRepositoryService;

    public CustomUserStore(IAuthenticationRepositoryService authenticationRepositoryService)
    {
        _authenticationRepositoryService = authenticationRepositoryService;
    }

    /// <summary>
    /// The store owns nothing that needs releasing.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// The result is Success no matter what the repository does with the account; if CreateAccount
    /// throws, the exception reaches the caller instead.
    /// </summary>
    public Task<IdentityResult> CreateAsync(IApplicationUser user, CancellationToken cancellationToken)
    {
        _authenticationRepositoryService.CreateAccount(user);
        return Task.FromResult(IdentityResult.Success);
    }

    /// <summary>
    /// The user's password hash, security stamp, lockout values and e-mail, set through the setters
    /// below, are persisted only here.
    /// </summary>
    public Task<IdentityResult> UpdateAsync(IApplicationUser user, CancellationToken cancellationToken)
    {
        _authenticationRepositoryService.SetAccount(user);
        return Task.FromResult(IdentityResult.Success);
    }

    public Task<IdentityResult> DeleteAsync(IApplicationUser user, CancellationToken cancellationToken)
    {
        // Accounts are deleted by id, so the other fields of the object passed in do not matter
        // here.
        _authenticationRepositoryService.DeleteAccount(user.Id);
        return Task.FromResult(IdentityResult.Success);
    }

    public Task<IApplicationUser> FindByIdAsync(string userId, CancellationToken cancellationToken)
    {
        return Task.FromResult(_authenticationRepositoryService.GetAccount(userId));
    }

    public Task<IApplicationUser> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken)
    {
        return Task.FromResult(_authenticationRepositoryService.GetAccounts()
            .FirstOrDefault(x => string.Equals(x.UserName, normalizedUserName, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(x.NormalizedUserName, normalizedUserName, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Only Email is compared, not NormalizedEmail, again without regard to case; the first match
    /// wins, and null means no match.
    /// </summary>
    public Task<IApplicationUser> FindByEmailAsync(string normalizedEmail, CancellationToken cancellationToken)
    {
        return Task.FromResult(_authenticationRepositoryService.GetAccounts()
            .FirstOrDefault(x => string.Equals(x.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase)));
    }

    public Task<string> GetUserIdAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(user.Id);
    public Task<string> GetUserNameAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(user.UserName);
    /// <summary>
    /// Like every setter below, this changes only the object in memory.
    /// </summary>
    public Task SetUserNameAsync(IApplicationUser user, string userName, CancellationToken cancellationToken) { user.UserName = userName; return Task.CompletedTask; }
    public Task<string> GetNormalizedUserNameAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(user.NormalizedUserName);
    public Task SetNormalizedUserNameAsync(IApplicationUser user, string normalizedName, CancellationToken cancellationToken) { user.NormalizedUserName = normalizedName; return Task.CompletedTask; }

    public Task SetPasswordHashAsync(IApplicationUser user, string passwordHash, CancellationToken cancellationToken) { user.PasswordHash = passwordHash; return Task.CompletedTask; }
    public Task<string> GetPasswordHashAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(user.PasswordHash);
    /// <summary>
    /// A null or empty hash counts as having no password.
    /// </summary>
    public Task<bool> HasPasswordAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(!string.IsNullOrEmpty(user.PasswordHash));

    public Task SetEmailAsync(IApplicationUser user, string email, CancellationToken cancellationToken) { user.Email = email; return Task.CompletedTask; }
    public Task<string> GetEmailAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(user.Email);
    public Task<bool> GetEmailConfirmedAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(user.EmailConfirmed);
    public Task SetEmailConfirmedAsync(IApplicationUser user, bool confirmed, CancellationToken cancellationToken) { user.EmailConfirmed = confirmed; return Task.CompletedTask; }
    public Task<string> GetNormalizedEmailAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(user.NormalizedEmail);
    public Task SetNormalizedEmailAsync(IApplicationUser user, string normalizedEmail, CancellationToken cancellationToken) { user.NormalizedEmail = normalizedEmail; return Task.CompletedTask; }

    public Task SetSecurityStampAsync(IApplicationUser user, string stamp, CancellationToken cancellationToken) { user.SecurityStamp = stamp; return Task.CompletedTask; }
    public Task<string> GetSecurityStampAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(user.SecurityStamp);

    /// <summary>
    /// Identity reads a null end date, or one in the past, as not locked out.
    /// </summary>
    public Task<DateTimeOffset?> GetLockoutEndDateAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(user.LockoutEnd);
    public Task SetLockoutEndDateAsync(IApplicationUser user, DateTimeOffset? lockoutEnd, CancellationToken cancellationToken) { user.LockoutEnd = lockoutEnd; return Task.CompletedTask; }
    /// <summary>
    /// The count is raised before it is returned, so a count of 2 becomes 3 and 3 is returned.
    /// Identity compares the returned value with its maximum number of failed attempts.
    /// </summary>
    public Task<int> IncrementAccessFailedCountAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(++user.AccessFailedCount);
    /// <summary>
    /// Resetting to zero happens only in memory, like the increment.
    /// </summary>
    public Task ResetAccessFailedCountAsync(IApplicationUser user, CancellationToken cancellationToken) { user.AccessFailedCount = 0; return Task.CompletedTask; }
    public Task<int> GetAccessFailedCountAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(user.AccessFailedCount);
    public Task<bool> GetLockoutEnabledAsync(IApplicationUser user, CancellationToken cancellationToken) => Task.FromResult(user.LockoutEnabled);
    public Task SetLockoutEnabledAsync(IApplicationUser user, bool enabled, CancellationToken cancellationToken) { user.LockoutEnabled = enabled; return Task.CompletedTask; }
}
