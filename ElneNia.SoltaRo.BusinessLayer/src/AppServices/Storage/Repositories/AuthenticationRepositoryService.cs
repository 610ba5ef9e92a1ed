/*
 * Stores and reads the application's authentication configuration, accounts and permission sets
 * through the repository storage service, under paths of the form Authentication/{type}/..., where
 * the type is the currently selected authentication type. Because most paths are rebuilt from
 * GetAuthenticationType on every call, switching the type switches which accounts and permission
 * sets are visible. Write operations open an audit object context when an audit service is
 * present. They then broadcast a named event through the customer event service, and that event
 * comes back to raise OnSecurityUpdated. One-off upgrade methods move legacy account data into
 * this layout, and the JWT helpers build and validate HS256 tokens from the stored settings.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.CustomOidc;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.Google;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.Microsoft;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.Native;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Utility = ElneNia.Utils.Static.Utility;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

/// <summary>
/// Implements the authentication repository and unsubscribes from the customer event service on
/// disposal.
/// </summary>
public class AuthenticationRepositoryService : IAuthenticationRepositoryService, IDisposable
{
    /// <summary>
    /// Raised only from the customer event handler below, so it never fires when no customer event
    /// service was supplied; local writes reach subscribers only through that round trip.
    /// </summary>
    public event Action OnSecurityUpdated;
    
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly IContributionAuthenticationService _contributionAuthenticationService;
    private readonly IAuditService _auditService;
    private readonly ICustomerEventService _customerEventService;
    private readonly ILogger _logger;

    /// <summary>
    /// Global settings file holding the selected authentication type and the JWT settings;
    /// provider-specific settings live in Authentication/{type}/settings.json instead.
    /// </summary>
    private readonly string _settingsFileName = "Authentication/settings.json";
    /// <summary>
    /// Compared against lower-cased emails and permission set names, so the lookups in the legacy
    /// admin upgrade are case-insensitive.
    /// </summary>
    private readonly string _legacyAdminAccountEmail = "admin@mycorp.com";
    // folder names under Authentication/{type}
    private const string Users = nameof(Users), Accounts = nameof(Accounts), Permissions = nameof(Permissions);
    
    /// <summary>
    /// Only the storage service is required; every other dependency may be null and is guarded with
    /// null-conditional calls, while a null logger is replaced by a default one.
    /// </summary>
    public AuthenticationRepositoryService(
        IRepositoryStorageService repositoryStorageService,
        IContributionAuthenticationService contributionAuthenticationService = null,
        IAuditService auditService = null,
        ICustomerEventService customerEventService = null,
        ILogger<IAuthenticationRepositoryService> logger = null)
    {
        _customerEventService = customerEventService;
        _logger = LogUtils.GetLoggerOrDefault(logger);
        _logger.LogConstruction(this);
        _repositoryStorageService = repositoryStorageService;
        _contributionAuthenticationService = contributionAuthenticationService;
        _auditService = auditService;

        if (_customerEventService != null)
        {
            // The subscription keeps a reference to this instance inside the event service until
            // Dispose removes it.
            _customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
        }
    }

    private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
    {
        // Reacts only to the event name built the same way by every writer in this class; the args
        // string is ignored.
        if (eventName == $"{nameof(IAuthenticationRepositoryService)}.{nameof(OnSecurityUpdated)}")
        {
            OnSecurityUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Runs the legacy migrations in order: Identity accounts are copied to the current type's
    /// Accounts folder, extensionless user files are renamed, and permission sets are seeded from
    /// legacy users if none exist. Any exception is logged and swallowed, so a failed upgrade never
    /// stops the caller.
    /// </summary>
    public void UpgradeAccounts()
    {
        try
        {
            var items = _repositoryStorageService.GetItems<ApplicationUser>("Identity");
            foreach (var item in items)
            {
                // SetAccount writes to the current type's Accounts folder and raises the security
                // event once per item.
                SetAccount(item);
            }
            // The old folder is deleted only after every item was written back, so a failure inside
            // the loop above keeps the legacy accounts for the next upgrade run.
            _repositoryStorageService.DeleteFolder("Identity");

            // Scans the Users folders of both directory types regardless of the current type, so
            // stale files are normalised even for an inactive mode.
            foreach (var item in _repositoryStorageService.GetItems(
                         $"{nameof(Authentication)}/{AuthenticationType.ActiveDirectory}/{nameof(Users)}").Concat(
                         _repositoryStorageService.GetItems(
                             $"{nameof(Authentication)}/{AuthenticationType.AzureActiveDirectory}/{nameof(Users)}")))
            {
                // Files such as "abc" become "abc.json" so that later typed reads of the folder
                // pick them up.
                if (!item.Name.ToLower().EndsWith(".json"))
                {
                    var oldPath = System.IO.Path.Combine(item.Path, item.Name);
                    _repositoryStorageService.RenameItem(oldPath, $"{oldPath}.json");
                }
            }
            
            // Seeding runs only while the current type has no permission sets, which makes
            // repeated upgrade runs a no-op after the first success.
            if (!GetPermissionSets().Any())
            {
                var users = _repositoryStorageService.GetItems<LegacyApplicationUser>($"{nameof(Authentication)}/{GetAuthenticationType()}/{nameof(Users)}");
                // Each permission set reuses the legacy user's Id, which is what lets GetAccounts
                // pair Accounts/{id}.json with Permissions/{id}.json in ActiveDirectory mode.
                users.ForEach(x => SetPermissionSet(new PermissionSet { Id = x.Id, Name = x.Email, IsAdmin = x.IsAdmin, Enabled = x.Enabled }));

                foreach (var user in users)
                {
                    _repositoryStorageService.SetItem($"{nameof(Authentication)}/{GetAuthenticationType()}/{nameof(Accounts)}/{user.Id}.json", user);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Failed to upgrade legacy accounts");
        }
    }

    /// <summary>
    /// Copies the Graph client id, secret and tenant into the Microsoft OIDC provider settings, but
    /// only when the type is AzureActiveDirectory and no accounts exist yet. Unlike
    /// UpgradeAccounts, failures are logged and rethrown.
    /// </summary>
    public void UpgradeToGenericOidcSettings(IOffice365OAuthRepositoryService office365OAuthRepositoryService)
    {
        try
        {
            if (GetAuthenticationType() != AuthenticationType.AzureActiveDirectory ||
                GetAccounts().Any())
            { return; }
            
            var graphAuthSettings = office365OAuthRepositoryService.GetGraphAuthSettings();
            var microsoftSettings = new MicrosoftAuthenticationSettings
            {
                ClientId = graphAuthSettings.ClientId,
                ClientSecret = graphAuthSettings.ClientSecret,
                TenantId = graphAuthSettings.TenantId
            };

            SetAuthenticationProviderSettings(AuthenticationType.AzureActiveDirectory, microsoftSettings);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error upgrading to generic OIDC settings");
            throw;
        }
    }
    
    public bool IsLegacyAdminAccountFound()
    {
        return GetAccounts().Any(x => x.Email.ToLower() == _legacyAdminAccountEmail);
    }

    /// <summary>
    /// Renames the legacy admin account and its permission set to newUserName, expires its password
    /// and clears the hash so a new one must be set. It does nothing when no legacy account exists
    /// and throws when another account already uses the new email.
    /// </summary>
    public void UpgradeLegacyAdminAccount(string newUserName)
    {
        if (!IsLegacyAdminAccountFound()) { return; }
        
        // A null newUserName compares as null and matches no lower-cased email, so it passes this
        // check.
        if (GetAccounts().Any(x => x.Email.ToLower() == newUserName?.ToLower()))
        { throw new Exception($"An account with the email address '{newUserName}' already exists."); }

        var legacyAccount = GetAccounts().First(x => x.Email.ToLower() == _legacyAdminAccountEmail);

        legacyAccount.UserName = newUserName;
        legacyAccount.NormalizedUserName = newUserName;
        legacyAccount.Email = newUserName;
        legacyAccount.NormalizedEmail = newUserName;
        legacyAccount.PasswordExpired = true;
        legacyAccount.PasswordHash = string.Empty;
        SetAccount(legacyAccount);

        // First throws when the legacy admin has an account but no permission set with the legacy
        // name.
        var legacyPermissionSet = GetPermissionSets().First(x => x.Name.ToLower() == _legacyAdminAccountEmail);
        legacyPermissionSet.Name = newUserName;
        SetPermissionSet(legacyPermissionSet);
    }

    /// <summary>
    /// Gets the authentication type for this instance
    /// </summary>
    /// <returns>Authentication type</returns>
    public AuthenticationType GetAuthenticationType()
    {
        // Falls back to ActiveDirectory when no global settings file exists.
        return GetAppAuthenticationSettings().AuthenticationType;
    }

    public bool IsOidcAuthentication()
    {
        var authType = GetAuthenticationType();
        return authType == AuthenticationType.AzureActiveDirectory ||
               authType == AuthenticationType.Google ||
               authType == AuthenticationType.CustomOidc;
    }

    /// <summary>
    /// Returns the provider settings class matching the current OIDC type; Native and
    /// ActiveDirectory reach the final throw.
    /// </summary>
    public IOidcAuthenticationSettings GetOidcSettings()
    {
        var authType = GetAuthenticationType();
        if (authType == AuthenticationType.AzureActiveDirectory)
        {
            return GetAuthenticationProviderSettings<MicrosoftAuthenticationSettings>(authType);
        }
        else if (authType == AuthenticationType.Google)
        {
            return GetAuthenticationProviderSettings<GoogleAuthenticationSettings>(authType);
        }
        else if (authType == AuthenticationType.CustomOidc)
        {
            return GetAuthenticationProviderSettings<CustomOidcAuthenticationSettings>(authType);
        }
        
        throw new Exception("Invalid authentication type");
    }
    
    /// <summary>
    /// Sets the authentication type that the system will use when connecting
    /// </summary>
    /// <param name="authType">Authentication type</param>
    /// <param name="adminEmailAddress">Optional admin email address. An enabled admin permission set is created or updated for it.</param>
    public void SetAuthenticationType(AuthenticationType authType, string adminEmailAddress)
    {
        // The type is saved before the admin permission set is handled, so GetPermissionSets and
        // CreatePermissionSet below already work in the new type's Permissions folder.
        AuthenticationSettings settings = GetAppAuthenticationSettings();
        settings.AuthenticationType = authType;
        
        using var _ = _auditService?.SetObjectContext(ObjectCategoryEnum.Settings, $"Settings", "Authentication Mode");
        
        _repositoryStorageService.SetItem(_settingsFileName, settings);

        // An existing entry matched by case-insensitive name is re-enabled and promoted to admin
        // instead of duplicated.
        if (!string.IsNullOrEmpty(adminEmailAddress))
        {
            var existingRoles = GetPermissionSets()
                .FirstOrDefault(x => x.Name.ToLower() == adminEmailAddress.ToLower());
            if (existingRoles == null)
            {
                CreatePermissionSet(adminEmailAddress);
            }
            else
            {
                existingRoles.Enabled = true;
                existingRoles.IsAdmin = true;
                SetPermissionSet(existingRoles);
            }
        }

        _customerEventService?.InvokeEvent($"{nameof(IAuthenticationRepositoryService)}.{nameof(OnSecurityUpdated)}");
    }

    /// <summary>
    /// A missing provider settings file yields a fresh default instance, so callers never get null.
    /// </summary>
    public T GetAuthenticationProviderSettings<T>(AuthenticationType authType) where T : new()
    {
        _logger.LogCall(this);
        var result = _repositoryStorageService.GetItem<T>($"{nameof(Authentication)}/{authType}/settings.json");
        return result ?? new T();
    }
    
    public void SetAuthenticationProviderSettings<T>(AuthenticationType authType, T authSettings)
    {
        _logger.LogCall(this);
        
        using var _ = _auditService?.SetObjectContext(ObjectCategoryEnum.Settings, "Settings", authType.GetDisplayName());

        _repositoryStorageService.SetItem($"{nameof(Authentication)}/{authType}/settings.json", authSettings);
        
        _customerEventService?.InvokeEvent($"{nameof(IAuthenticationRepositoryService)}.{nameof(OnSecurityUpdated)}");
    }

    public List<PermissionSet> GetPermissionSets()
    {
        // Sorted by name for display; an empty or missing folder yields an empty list.
        return _repositoryStorageService.GetItems<PermissionSet>($"{nameof(Authentication)}/{GetAuthenticationType()}/{nameof(Permissions)}")
            .OrderBy(x => x.Name).ToList();
    }

    /// <summary>
    /// New entries are always enabled admins with a generated id; a name that matches an existing
    /// one case-insensitively is rejected.
    /// </summary>
    public void CreatePermissionSet(string emailOrRole)
    {
        if (GetPermissionSets().Any(x => x.Name.ToLower() == emailOrRole.ToLower()))
        {
            throw new Exception($"An entry with the email address or role name '{emailOrRole}' already exists.");
        }

        var permission = new PermissionSet
        {
            Id = Utility.CreateId(),
            Enabled = true,
            Name = emailOrRole,
            IsAdmin = true
        };
        SetPermissionSet(permission);
    }

    public void SetPermissionSet(PermissionSet permission)
    {
        using var _ = _auditService?.SetObjectContext(ObjectCategoryEnum.Settings, $"Permissions", permission.Name);
            
        // The file name is the permission set id, so saving an existing id overwrites it.
        _repositoryStorageService.SetItem($"{nameof(Authentication)}/{GetAuthenticationType()}/{nameof(Permissions)}/{permission.Id}.json", permission); 
        
        _customerEventService?.InvokeEvent($"{nameof(IAuthenticationRepositoryService)}.{nameof(OnSecurityUpdated)}");
    }

    public void DeletePermissionSet(string id)
    {
        using var _ = _auditService?.SetObjectContext(ObjectCategoryEnum.Settings, $"Permissions", id);
        
        _repositoryStorageService.DeleteItem($"{nameof(Authentication)}/{GetAuthenticationType()}/{nameof(Permissions)}/{id}.json");
        _customerEventService?.InvokeEvent($"{nameof(IAuthenticationRepositoryService)}.{nameof(OnSecurityUpdated)}");
    }

    /// <summary>
    /// Gets the security token required to call the SoltaRo API
    /// </summary>
    /// <param name="claimsPrincipal">Current user</param>
    /// <returns>JwtSecurityToken object</returns>
    public JwtSecurityToken GetJwtSecurityToken(ClaimsPrincipal claimsPrincipal)
    {
        AuthenticationSettings settings = GetAppAuthenticationSettings();

        SigningCredentials key = new SigningCredentials(
            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(settings.JwtSecurityKey)), "HS256");

        DateTime expires = DateTime.Now.AddDays(Convert.ToInt32(settings.JwtExpiryDays));

        return new JwtSecurityToken(
            settings.JwtIssuer,
            settings.JwtAudience,
            claimsPrincipal.Claims,
            null,
            expires,
            key);
    }

    /// <summary>
    /// Creates the token validation parameters from the stored JWT settings
    /// </summary>
    /// <returns>TokenValidationParameters object</returns>
    public TokenValidationParameters GetTokenValidationParameters()
    {
        AuthenticationSettings settings = GetAppAuthenticationSettings();

        var securityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(settings.JwtSecurityKey));
        
        return new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = settings.JwtIssuer,
            ValidAudience = settings.JwtAudience,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(settings.JwtSecurityKey)),
        };
    }

    /// <summary>
    /// Reads the account file directly by id rather than through GetAccounts, so no ActiveDirectory
    /// placeholder is created here.
    /// </summary>
    public SerializableMetadataModel GetAccountMetadata(string id)
    {
        return _repositoryStorageService
            .GetItem<ApplicationUser>($"{nameof(Authentication)}/{GetAuthenticationType()}/{nameof(Accounts)}/{id}.json")
            .Metadata;
    }

    /// <summary>
    /// Loads the stored account, replaces only its metadata and writes it back, raising the
    /// security event.
    /// </summary>
    public void SetAccountMetadata(string id, SerializableMetadataModel metadata)
    {
        var user = _repositoryStorageService
            .GetItem<ApplicationUser>($"{nameof(Authentication)}/{GetAuthenticationType()}/{nameof(Accounts)}/{id}.json");
        user.Metadata = metadata;
        SetAccount(user);
    }

    /// <summary>
    /// Gets an account with the supplied id
    /// </summary>
    /// <param name="id">User account id</param>
    /// <returns>IApplicationUser if found, else NULL</returns>
    public IApplicationUser GetAccount(string id)
    {
        return GetAccounts().FirstOrDefault(x => x.Id == id);
    }
    
    /// <summary>
    /// Gets all accounts on the system
    /// </summary>
    /// <returns>List of IApplicationUser</returns>
    public List<IApplicationUser> GetAccounts()
    {
        // In ActiveDirectory mode the permission sets are the source of truth: each one yields an
        // account with the same id, and admin and enabled flags are copied from the permission
        // set.
        if (GetAuthenticationType() == AuthenticationType.ActiveDirectory)
        {
            var items = new List<IApplicationUser>();
            foreach (var role in GetPermissionSets())
            {
                var user = _repositoryStorageService.GetItem<ApplicationUser>($"{nameof(Authentication)}/{GetAuthenticationType()}/{nameof(Accounts)}/{role.Id}.json");
                // A permission set without an account file gets a placeholder named after the set,
                // which is saved immediately and raises the security event.
                if (user == null)
                {
                    // Create an empty placeholder entry
                    user = new ApplicationUser
                    {
                        Id = role.Id,
                        NormalizedUserName = role.Name,
                        NormalizedEmail = role.Name,
                        UserName = role.Name,
                        Email = role.Name,
                        EmailConfirmed = true,
                        LockoutEnabled = GetAuthenticationProviderSettings<NativeAuthenticationSettings>(AuthenticationType.Native).NewUsersCanBeLockedOut
                    };
                    SetAccount(user);
                }

                // These flags are overlaid in memory on every read and are only saved when the
                // caller later writes the account.
                user.IsAdmin = role.IsAdmin;
                user.Enabled = role.Enabled;
                user.IsSoltaRoUser = true;
                items.Add(user);
            }
            
            return items;
        }
        else
        {
            return _repositoryStorageService.GetItems<ApplicationUser>($"{nameof(Authentication)}/{GetAuthenticationType()}/{nameof(Accounts)}")
                .OfType<IApplicationUser>().ToList();
        }
    }

    /// <summary>
    /// Adds an account to the system. If an email address of the supplied account exists, an exception is thrown.
    /// </summary>
    /// <param name="user">Account model</param>
    /// <exception cref="Exception">If account email already exists.</exception>
    public void CreateAccount(IApplicationUser user)
    {
        if (_repositoryStorageService.ItemExists($"{nameof(Authentication)}/{GetAuthenticationType()}/{nameof(Accounts)}/{user.Id}.json"))
        { return; }
        
        if (GetAccounts().Any(x => x.Email.ToLower() == user.Email.ToLower()))
        { throw new Exception($"An account with the email address '{user.Email}' already exists."); }
        
        user.EmailConfirmed = true;
        user.PasswordExpired = true;
        user.NormalizedUserName = user.UserName;
        user.Email = user.Email;
        user.NormalizedEmail = user.Email;
        user.PasswordHash = string.Empty;
        SetAccount(user);
    }

    /// <summary>
    /// Sets an account, identified by the supplied user id. If the account does not exist, exceptional circumstances may arise. Use CreateAccount for new
    /// accounts.
    /// </summary>
    /// <param name="user">IApplicationUser</param>
    public void SetAccount(IApplicationUser user)
    {
        using var _ = _auditService?.SetObjectContext(ObjectCategoryEnum.Settings, $"Users", user.UserName);
            
        _repositoryStorageService.SetItem($"{nameof(Authentication)}/{GetAuthenticationType()}/{nameof(Accounts)}/{user.Id}.json", user); 
        
        _customerEventService?.InvokeEvent($"{nameof(IAuthenticationRepositoryService)}.{nameof(OnSecurityUpdated)}");
    }

    /// <summary>
    /// Deletes an account with the supplied id
    /// </summary>
    /// <param name="id">Identifier</param>
    public void DeleteAccount(string id)
    {
        using var _ = _auditService?.SetObjectContext(ObjectCategoryEnum.Settings, $"Users", id);
            
        _repositoryStorageService.DeleteItem($"{nameof(Authentication)}/{GetAuthenticationType()}/{nameof(Accounts)}/{id}.json");
        _customerEventService?.InvokeEvent($"{nameof(IAuthenticationRepositoryService)}.{nameof(OnSecurityUpdated)}");
    }

    /// <summary>
    /// Unlocks the account with the supplied id
    /// </summary>
    /// <param name="id">Account Identification</param>
    public void UnlockAccount(string id)
    {
        var account = GetAccount(id);
        if (account == null)
        {
            throw new Exception($"User with id '{id}' not found.");
        }

        account.AccessFailedCount = 0;
        account.LockoutEnd = null;
        using var _ = _auditService?.SetObjectContext(ObjectCategoryEnum.Settings, $"Users", account.UserName);
            
        SetAccount(account);
    }

    /// <summary>
    /// Resets the supplied account password. Only works for accounts that have confirmed their email address.
    /// </summary>
    /// <param name="id">Account id</param>
    public void ResetPassword(string id)
    {
        var account = GetAccount(id);
        if (account == null)
        {
            throw new Exception($"User with id '{id}' not found.");
        }

        if (!account.EmailConfirmed)
        {
            return;
        }

        account.PasswordExpired = true;
        account.PasswordHash = string.Empty;
        
        using var _ = _auditService?.SetObjectContext(ObjectCategoryEnum.Settings, $"Users", account.UserName);
            
        SetAccount(account);
    }
    
    #region Helper Methods
    /// <summary>
    /// Gets the application authentication settings from storage
    /// </summary>
    /// <returns>AuthenticationSettings object</returns>
    private AuthenticationSettings GetAppAuthenticationSettings()
    {
        AuthenticationSettings settings = _repositoryStorageService.GetItem<AuthenticationSettings>(_settingsFileName);

        if (settings == null)
        {
            settings = new AuthenticationSettings();
            settings.AuthenticationType = AuthenticationType.ActiveDirectory;
        }
        
        return settings;
    }
    #endregion

    /// <summary>
    /// Removes the event handler added in the constructor so the customer event service stops
    /// calling into this instance.
    /// </summary>
    public void Dispose()
    {
        _logger.LogDisposal(this);
        if (_customerEventService != null)
        {
            _customerEventService.OnInvokeEvent -= OnCustomerEventServiceOnOnInvokeEvent;
        }
    }
}
