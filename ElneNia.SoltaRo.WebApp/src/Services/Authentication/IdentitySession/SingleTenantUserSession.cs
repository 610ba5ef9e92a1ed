/*
 * Holds one user's identity and workspace choice for a single session. Authentication resolves the
 * account from OIDC claims or from ASP.NET Identity, derives its admin flag and per-workspace
 * access from permission sets, picks an active workspace, and caches both the account and the
 * workspace id. Later property reads and metadata calls work from that cached account and
 * workspace id. So an AuthenticateUser overload, or InitializeAsSystem for service work, must run
 * before members that use them. UserType records progress: Unknown while authenticating, Invalid
 * after a failure, Workspace on success, System after InitializeAsSystem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Blazored.SessionStorage;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.WebApp.Services.Authentication.IdentitySession;

/// <summary>
/// Session-scoped implementation of IUserSession; every value it reports comes from the cached
/// account and workspace id, or from the repositories behind them.
/// </summary>
public class SingleTenantUserSession : IUserSession
{
    public SingleTenantUserSession(
        SignInManager<IApplicationUser> signInManager,
        IAuthenticationRepositoryService authenticationRepositoryService,
        IWorkspaceRepositoryService workspaceRepositoryService,
        ISessionStorageService sessionStorage,
        IServerLicenseProvider serverLicenseProvider,
        ILogger<IUserSession> logger)
    {
        _logger = logger;
        _signInManager = signInManager;
        _authenticationRepositoryService = authenticationRepositoryService;
        _workspaceRepositoryService = workspaceRepositoryService;
        _sessionStorage = sessionStorage;
        _serverLicenseProvider = serverLicenseProvider;
    }

    /// <summary>
    /// Returns the same constant for every user and every session.
    /// </summary>
    public string CustomerId => "DEFAULT";

    /// <summary>
    /// A System session reports "System" even if an account is cached; otherwise the cached
    /// account's name is used, or "Unknown" before any successful authentication.
    /// </summary>
    public string UserName => UserType == UserTypeEnum.System ? "System" : _cwApplicationUser?.UserName ?? "Unknown";

    public string MappedPAUserName => _cwApplicationUser?.MappedPAUserId;
    public string MappedSqlUserName => _cwApplicationUser?.MappedSqlUserId;

    /// <summary>
    /// Never null: empty for System sessions and before authentication.
    /// </summary>
    public string UserId => UserType == UserTypeEnum.System ? string.Empty : _cwApplicationUser?.Id ?? string.Empty;

    public bool IsSystemAdministrator => _cwApplicationUser?.IsAdmin ?? false;

    /// <summary>
    /// Only checks the explicit admin list against the current workspace, so a system administrator
    /// without an entry for this workspace gets false here even though GetUserWorkspacesInternal
    /// grants them every workspace.
    /// </summary>
    public bool IsWorkspaceAdministrator => _cwApplicationUser != null &&
                                            _cwApplicationUser.WorkspaceAdminAccess.Contains(GetWorkspaceId());

    /// <summary>
    /// Goes through GetUserWorkspaces, so it throws unless UserType is Workspace.
    /// </summary>
    public bool HasMultipleWorkspaces => GetUserWorkspaces().Count > 1;
    /// <summary>
    /// Set to Workspace only as the last step of a successful AuthenticateUser, so a Workspace
    /// value means the account and workspace id are both in place.
    /// </summary>
    public UserTypeEnum UserType { get; private set; } = UserTypeEnum.Unknown;
    public string RegistrationEmail { get; set; }

    /// <summary>
    /// Generated once when the instance is created and never changed.
    /// </summary>
    public string SessionId { get; } = Utility.CreateId();

    /// <summary>
    /// Switches to System mode without loading an account; any account already cached stays cached,
    /// and a null workspace makes GetWorkspaceId return null.
    /// </summary>
    public void InitializeAsSystem(string workspace = null)
    {
        UserType = UserTypeEnum.System;
        _workspaceId = workspace;
    }

    /// <summary>
    /// Reads the account's metadata from the repository on every call, keyed by the cached account
    /// id, so an account must be cached first; returns a new default T when none is stored.
    /// </summary>
    public T GetMetadata<T>() where T : class, ISerializableType, new()
    {
        // Get from storage
        var model = _authenticationRepositoryService.GetAccountMetadata(_cwApplicationUser.Id);

        var item = model.GetMetadata<T>();
        return item ?? new T();
    }

    public void SetMetadata<T>(T item) where T : class, ISerializableType, new()
    {
        // The whole metadata model is loaded and only this type's entry is replaced, so other
        // metadata types stored on the account are written back as they were.
        var model = _authenticationRepositoryService.GetAccountMetadata(_cwApplicationUser.Id);
        model.SetMetadata(item);

        if (UserType != UserTypeEnum.System) // Don't store metadata for account with temporary settings
            _authenticationRepositoryService.SetAccountMetadata(_cwApplicationUser.Id, model);
    }

    public void SetWizardMode()
    {
        // Picks the first workspace the repository returns; with no workspaces, or a null list,
        // the session is left with no workspace id.
        var defaultWorkspace = _workspaceRepositoryService.GetAllWorkspaceSettings()?.FirstOrDefault();
        _workspaceId = defaultWorkspace?.Id;
    }

    /// <summary>
    /// Always maps claims through the OIDC path, whatever IsOidcAuthentication reports, and signs
    /// in with a persistent cookie (isPersistent true); a null principal is only logged.
    /// </summary>
    public async Task SetClaimsPrincipal(ClaimsPrincipal claimsPrincipal)
    {
        if (claimsPrincipal == null)
        {
            _logger.LogError("AuthenticationStateProvider.User is null");
            return;
        }

        var applicationUser = GetUserFromOidcClaims(claimsPrincipal);

        await _signInManager.SignInAsync(applicationUser, true);
    }

    /// <summary>
    /// Resolves the current user from the provider's authentication state, selects a workspace
    /// through browser session storage, and saves the account with a new last-login time. Any
    /// exception marks the session Invalid and is rethrown to the caller.
    /// </summary>
    public async Task AuthenticateUser(AuthenticationStateProvider authenticationStateProvider)
    {
        UserType = UserTypeEnum.Unknown;

        try
        {
            // Get Current Identity
            var authenticationState = await authenticationStateProvider.GetAuthenticationStateAsync();
            var claimsPrincipal = authenticationState.User;
            if (claimsPrincipal == null)
                throw new Exception("No authenticated user available.");

            // Get Metadata, if this is first time user has logged in, they will not have metadata yet
            IApplicationUser applicationUser;
            // OIDC accounts are built from claims and permission sets on each login, while
            // Identity accounts are loaded by the UserManager.
            if (_authenticationRepositoryService.IsOidcAuthentication())
                applicationUser = GetUserFromOidcClaims(claimsPrincipal);
            else
                applicationUser = await GetUserFromSigninManager(claimsPrincipal);

            if (applicationUser == null) throw new Exception("User is not authorized to access SoltaRo.");

            var userWorkspaceMetadata = applicationUser.Metadata.GetMetadata<UserWorkspaceMetadata>();

            // Determine what user type to use based on users preferences (metadata)
            UserTypeEnum userType;
            // Every accepted user becomes a Workspace user; an account without IsSoltaRoUser is
            // rejected with an exception.
            if (applicationUser.IsSoltaRoUser)
                userType = UserTypeEnum.Workspace;
            else
                throw new Exception("User '" + applicationUser.Email + "' is not configured properly.");

            // Get Environment id
            _workspaceId = await GetUserWorkspaceId(userType, applicationUser, userWorkspaceMetadata);

            // The account is cached only after a workspace has been resolved, so a failure above
            // leaves the previously cached account, if any, in place.
            _cwApplicationUser = applicationUser;

            // Save Term Id as active (if not guest login)
            if (userType == UserTypeEnum.Workspace)
                userWorkspaceMetadata.ActiveWorkspaceId = _workspaceId;

            // Track Last Login
            applicationUser.LastLoginTimeStampUtc = DateTime.Now.ToUniversalTime();
            // Stores the account along with the updated last-login time.
            _authenticationRepositoryService.SetAccount(applicationUser);

            // Assigned last so that UserType never reads Workspace while any earlier step could
            // still fail.
            UserType = userType;
        }
        catch
        {
            UserType = UserTypeEnum.Invalid;
            throw;
        }
    }

    /// <summary>
    /// Same account resolution as the provider overload, but the caller supplies the principal and
    /// may ask for a specific workspace. Session storage is not used, and the last-login time is
    /// only set on the in-memory account.
    /// </summary>
    public async Task AuthenticateUser(ClaimsPrincipal existingClaimsPrincipal, string workspaceId = null)
    {
        UserType = UserTypeEnum.Unknown;

        try
        {
            // Get Current Identity
            var claimsPrincipal = existingClaimsPrincipal;
            if (claimsPrincipal == null)
                throw new Exception("No authenticated user available.");

            // Get Metadata, if this is first time user has logged in, they will not have metadata yet
            IApplicationUser applicationUser;
            if (_authenticationRepositoryService.IsOidcAuthentication())
                applicationUser = GetUserFromOidcClaims(claimsPrincipal);
            else
                applicationUser = await GetUserFromSigninManager(claimsPrincipal);

            if (applicationUser == null) throw new Exception("User is not authorized to access SoltaRo.");

            var userWorkspaceMetadata = applicationUser.Metadata.GetMetadata<UserWorkspaceMetadata>();

            // Determine what user type to use based on users preferences (metadata)
            UserTypeEnum userType;
            if (applicationUser.IsSoltaRoUser)
                userType = UserTypeEnum.Workspace;
            else
                throw new Exception("User '" + applicationUser.Email + "' is not configured properly.");

            var workspaces = GetUserWorkspacesInternal(userType, applicationUser);
            string resolvedWorkspaceId;
            // Order of choice: the requested id, then the stored active workspace, then the first
            // accessible one. For example, with access to [w1, w2], a request for w2 gives w2; a
            // request for w9 with active w1 gives w1; with neither, w1 is used.
            if (!string.IsNullOrEmpty(workspaceId) && workspaces.Select(x => x.Id).Contains(workspaceId))
                resolvedWorkspaceId = workspaceId;
            else if (userType == UserTypeEnum.Workspace && !string.IsNullOrEmpty(userWorkspaceMetadata.ActiveWorkspaceId) &&
                workspaces.Select(x => x.Id).Contains(userWorkspaceMetadata.ActiveWorkspaceId))
                resolvedWorkspaceId = userWorkspaceMetadata.ActiveWorkspaceId;
            else
                resolvedWorkspaceId = workspaces.FirstOrDefault()?.Id;

            // Reached only when the user can access no workspace at all.
            if (resolvedWorkspaceId == null)
                throw new Exception("User '" + applicationUser.Email +
                                    "' has not been granted access to any SoltaRo environments.");
            _workspaceId = resolvedWorkspaceId;

            _cwApplicationUser = applicationUser;

            // Save Term Id as active (if not guest login)
            if (userType == UserTypeEnum.Workspace)
                userWorkspaceMetadata.ActiveWorkspaceId = _workspaceId;

            // Track Last Login
            applicationUser.LastLoginTimeStampUtc = DateTime.Now.ToUniversalTime();

            UserType = userType;
        }
        catch
        {
            UserType = UserTypeEnum.Invalid;
            throw;
        }
    }

    /// <summary>
    /// Never throws: the exception raised for a missing id is caught at once, so callers get null
    /// instead.
    /// </summary>
    public string GetWorkspaceId()
    {
        try
        {
            if (_workspaceId == null)
                throw new Exception("Environment Id is not available in this context.");
            return _workspaceId;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Saves the preference through the account's metadata, which SetMetadata does not persist for
    /// System sessions.
    /// </summary>
    public void SetUserMode(UserTypeEnum userType)
    {
        var metadata = GetMetadata<UserWorkspaceMetadata>();
        metadata.PreferredUserType = userType;
        SetMetadata(metadata);
    }

    public string ContributionContactId { get; set; }

    /// <summary>
    /// Changes the stored default for later logins; the current session's workspace id stays the
    /// same.
    /// </summary>
    public async Task SetActiveWorkspace(string workspaceSettingsId)
    {
        var metadata = GetMetadata<UserWorkspaceMetadata>();
        if (UserType == UserTypeEnum.Workspace)
        {
            // Clearing the per-tab value makes the next GetUserWorkspaceId call fall back to the
            // metadata's active workspace that is set on the next line.
            await _sessionStorage.RemoveItemAsync("TabWorkspace");
            metadata.ActiveWorkspaceId = workspaceSettingsId;
        }

        SetMetadata(metadata);
    }

    /// <summary>
    /// Chooses the workspace for a login in this browser tab. A per-tab value in session storage
    /// wins if the user can still access it; next comes the active workspace from metadata, and
    /// then the first accessible one. The choice is written back to session storage. For example, a
    /// tab value of w3 with access to only [w1, w2] and active w2 gives w2.
    /// </summary>
    private async Task<string> GetUserWorkspaceId(UserTypeEnum userType, IApplicationUser applicationUser, UserWorkspaceMetadata userWorkspaceMetadata)
    {
        var workspaceSettingsList = GetUserWorkspacesInternal(userType, applicationUser);

        // Non-Workspace types never reach the storage read, because GetUserWorkspacesInternal
        // throws for them first.
        var sessionVariableName = userType == UserTypeEnum.Workspace ? "TabWorkspace" : "Unknown";
        var tabWorkspace = await _sessionStorage.GetItemAsStringAsync(sessionVariableName);
        string workspaceId = null;
        if (!string.IsNullOrEmpty(tabWorkspace))
        {
            if (workspaceSettingsList.Select(x => x.Id).Contains(tabWorkspace))
                workspaceId = tabWorkspace;
        }

        if (workspaceId == null)
        {
            if (userType == UserTypeEnum.Workspace && !string.IsNullOrEmpty(userWorkspaceMetadata.ActiveWorkspaceId) &&
                workspaceSettingsList.Select(x => x.Id).Contains(userWorkspaceMetadata.ActiveWorkspaceId))
                workspaceId = userWorkspaceMetadata.ActiveWorkspaceId;

            else
                workspaceId = workspaceSettingsList.FirstOrDefault()?.Id;
            if (workspaceId == null)
                throw new Exception("User '" + applicationUser.Email +
                                    "' has not been granted access to any SoltaRo environments.");
        }

        await _sessionStorage.SetItemAsStringAsync(sessionVariableName, workspaceId ?? string.Empty);
        return workspaceId;
    }

    public List<WorkspaceSettings> GetUserWorkspaces()
    {
        return GetUserWorkspacesInternal(UserType, _cwApplicationUser);
    }

    /// <summary>
    /// System administrators get every workspace; other users get those listed in either their
    /// member or their admin access. Any type other than Workspace throws, which includes Unknown
    /// before authentication.
    /// </summary>
    private List<WorkspaceSettings> GetUserWorkspacesInternal(UserTypeEnum userType, IApplicationUser applicationUser)
    {
        if (userType == UserTypeEnum.Workspace)
        {
            if (applicationUser.IsAdmin)
                return _workspaceRepositoryService.GetAllWorkspaceSettings().ToList();
            return _workspaceRepositoryService.GetAllWorkspaceSettings().Where(x =>
                applicationUser.WorkspaceUserAccess.Contains(x.Id) ||
                applicationUser.WorkspaceAdminAccess.Contains(x.Id)).ToList();
        }

        throw new Exception("GetWorkspaces is not available in this context.");
    }

    private async Task<IApplicationUser> GetUserFromSigninManager(ClaimsPrincipal claimsPrincipal)
    {
        // Returns null for a principal the UserManager cannot match, and the caller turns that
        // into an "is not authorized" exception.
        var account = await _signInManager.UserManager.GetUserAsync(claimsPrincipal);
        if (account == null) return null;

        // Inject Workspace Settings
        var allWorkspaces = _workspaceRepositoryService.GetAllWorkspaceSettings();

        // Inject Permission Sets
        var permissions = _authenticationRepositoryService.GetPermissionSets();
        // Permission sets are matched to Identity accounts by account id; an account without a
        // matching set keeps its stored admin flag and access lists.
        var identityPermissions = permissions.FirstOrDefault(x => x.Id == account.Id);
        if (identityPermissions != null)
        {
            account.IsAdmin = identityPermissions.IsAdmin;
            foreach (var workspaceSettings in allWorkspaces)
            {
                // Membership and admin rights are separate checks, so one workspace can appear in
                // both access lists.
                if (workspaceSettings.HasMember(identityPermissions.Id))
                    account.WorkspaceUserAccess.Add(workspaceSettings.Id);
                if (workspaceSettings.HasAdmin(identityPermissions.Id))
                    account.WorkspaceAdminAccess.Add(workspaceSettings.Id);
            }
        }

        // A disabled account causes every claim to be logged as Type=Value lines before the
        // exception is thrown. IsSoltaRoUser is not set on this path, so the stored account's
        // value decides whether AuthenticateUser accepts it.
        if (!account.Enabled)
        {
            var message = claimsPrincipal.Claims.Select(x => x.Type + "=" + x.Value).ToList().ToDelimitedList(Environment.NewLine);
            _logger.LogError(new Exception(message), "Unable to authorize user.");

            throw new Exception("User '" + UserName + "' is not authorized to access SoltaRo.");
        }

        return account;
    }

    private IApplicationUser GetUserFromOidcClaims(ClaimsPrincipal claimsPrincipal)
    {
        var oidcSettings = _authenticationRepositoryService.GetOidcSettings();
        // Disabled permission sets are dropped before any matching, so they grant nothing.
        var permissions = _authenticationRepositoryService.GetPermissionSets().Where(x => x.Enabled).ToList();
        var users = _authenticationRepositoryService.GetAccounts();

        // Inject Workspace Settings
        var allWorkspaces = _workspaceRepositoryService.GetAllWorkspaceSettings();

        var claims = claimsPrincipal.Claims.Select(x => x.Type + "=" + x.Value).ToList();
        // Logs every claim at information level on each OIDC resolution.
        _logger.LogInformation("ClaimsPrincipal: {claims}", claims.ToDelimitedList(Environment.NewLine));

        var userInfo = oidcSettings.GetUserSettingsFromClaims(claimsPrincipal);
        // Accounts are matched on UID without regard to case; an unknown UID gets a new id that
        // exists only in memory until the name check below saves it.
        var account = users.FirstOrDefault(x => x.UID?.ToLower() == userInfo.Uid.ToLower());
        if (account == null)
        {
            account = new ApplicationUser
            {
                Id = Utility.CreateId(),
                UID = userInfo.Uid
            };
        }

        // The account is saved only when its names or email differ from the claims. A new account
        // has none of these set, so it is saved here whenever the claims supply them.
        if (account.NormalizedUserName != userInfo.Name || account.NormalizedEmail != userInfo.EmailAddress ||
            account.UserName != userInfo.Name || account.Email != userInfo.EmailAddress)
        {
            account.NormalizedUserName = userInfo.Name;
            account.NormalizedEmail = userInfo.EmailAddress;
            account.UserName = userInfo.Name;
            account.Email = userInfo.EmailAddress;
            _authenticationRepositoryService.SetAccount(account);
        }

        var identityPermissionsList = new List<PermissionSet>();
        // A permission set applies when its name equals the user's email (ignoring case) or any
        // role claim. For example, email a@x with roles [Editors] matches the sets named "A@X" and
        // "editors".
        var identityPermissions = permissions.FirstOrDefault(x => x.Name.ToLower() == userInfo.EmailAddress.ToLower());
        if (identityPermissions != null)
            identityPermissionsList.Add(identityPermissions);

        identityPermissionsList.AddRange(permissions.Where(x =>
            userInfo.Roles.Contains(x.Name, StringComparer.OrdinalIgnoreCase)));

        // A user with no matching permission set is not a SoltaRo user, and AuthenticateUser
        // rejects them.
        account.IsSoltaRoUser = identityPermissionsList.Any();

        // Access from all matched sets is combined, and one admin set is enough to make the
        // account an admin.
        foreach (var identityPermission in identityPermissionsList)
        {
            if (identityPermission.IsAdmin)
                account.IsAdmin = true;

            foreach (var workspaceSettings in allWorkspaces)
            {
                if (workspaceSettings.HasMember(identityPermission.Id))
                    account.WorkspaceUserAccess.Add(workspaceSettings.Id);
                if (workspaceSettings.HasAdmin(identityPermission.Id))
                    account.WorkspaceAdminAccess.Add(workspaceSettings.Id);
            }
        }

        return account;
    }

    /// <summary>
    /// Signs out through the SignInManager; the cached account, workspace id and UserType are left
    /// as they were.
    /// </summary>
    public async Task Logout()
    {
        await _signInManager.SignOutAsync();
    }

    #region Private fields

    private readonly ILogger<IUserSession> _logger;
    private readonly SignInManager<IApplicationUser> _signInManager;
    private readonly IAuthenticationRepositoryService _authenticationRepositoryService;
    private readonly IWorkspaceRepositoryService _workspaceRepositoryService;
    private readonly ISessionStorageService _sessionStorage;
    private readonly IServerLicenseProvider _serverLicenseProvider;
    /// <summary>
    /// Null until an AuthenticateUser call succeeds.
    /// </summary>
    private IApplicationUser _cwApplicationUser;
    /// <summary>
    /// Set by authentication, InitializeAsSystem and SetWizardMode, and read through
    /// GetWorkspaceId.
    /// </summary>
    private string _workspaceId;

    #endregion
}
