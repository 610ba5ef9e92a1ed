/*
 * Builds a per-user session from a signed-in ClaimsPrincipal. Initialize calls GetUserInfo, which
 * matches the identity claims against the stored customer users: first by tenant id and user id,
 * then, for users not yet linked, by account tenant and registration email. Initialize then copies
 * the customer, name and email onto the session, sets system-admin from the Config role flag and
 * loads the customer account. Any failure leaves the session Expired with an empty CustomerId
 * instead of throwing. Workspaces are fixed to a single "Default" one.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Authentication.IdentitySession
{
    public partial class MultiTenantUserSession : IUserSession
    {
        /// <summary>
        /// Claim type for the directory tenant id, whose value GetUserInfo compares to the stored
        /// LastKnownTenantId.
        /// </summary>
        private readonly string _adTenantIdClaim = "http://schemas.microsoft.com/identity/claims/tenantid";
        /// <summary>
        /// Long-form object id claim, accepted alongside the short "uid" and "oid" claim types.
        /// </summary>
        private readonly string _aOIDClaim = "http://schemas.microsoft.com/identity/claims/objectidentifier";
        /// <summary>
        /// Generated once per instance, so each session object carries its own id into the log
        /// lines.
        /// </summary>
        public string SessionId { get; } = Utility.CreateId();
        public bool ShowHelp { get; set; } = true;
        public string GetWorkspaceId() { return "Default"; }
        public string CustomerId { get; private set; }
        public string UserId { get; private set; }
        public string LicenseKey { get; private set; }
        public string UserName { get; private set; }
        public string MappedPAUserName { get; }
        public string MappedSqlUserName { get; }
        public bool IsSystemAdministrator { get; private set; }
        public bool IsWorkspaceAdministrator { get; }
        public bool IsTenantAndContributionUser { get; }
        public bool HasMultipleWorkspaces { get; }
        public string ContributionContactId { get; set; }
        /// <summary>
        /// Per-session metadata store; GetMetadata and SetMetadata pass straight through to it.
        /// </summary>
        private SerializableMetadataModel _metadata = new SerializableMetadataModel();
        private readonly IApplicationDataService _applicationDataService;
        private readonly ILogger _logger;

        public T GetMetadata<T>() where T : class, ISerializableType, new()
        {
            return _metadata.GetMetadata<T>();
        }

        public void SetMetadata<T>(T item) where T : class, ISerializableType, new()
        {
            _metadata.SetMetadata<T>(item);
        }

        public MultiTenantUserSession(IApplicationDataService applicationDataService, ILogger<IUserSession> logger)
        {
            _applicationDataService = applicationDataService;
            _logger = logger;
        }

        public UserTypeEnum UserType { get; private set; }

        public string RegistrationEmail { get; set; }

        public async Task Initialize(ClaimsPrincipal claimsPrincipal)
        {
            // Starts as Anonymous and is raised to AccountUser only after a user entry is found;
            // any exception below turns it into Expired.
            UserType = UserTypeEnum.Anonymous;

            try
            {
                // A null principal is turned into an exception so it takes the same Expired path
                // as a failed lookup.
                if (claimsPrincipal == null)
                {
                    throw new Exception("Missing HttpContext User");
                }

                // GetUserInfo either throws when the id claim is missing or returns null when no
                // entry matches; both cases end in the catch block.
                CustomerUserEntry = await GetUserInfo(claimsPrincipal);
                if (CustomerUserEntry == null)
                {
                    throw new Exception("User not found");
                }

                UserType = UserTypeEnum.AccountUser;
                CustomerId = CustomerUserEntry.CustomerId;
                UserName = CustomerUserEntry.LastKnownUserName;
                RegistrationEmail = CustomerUserEntry.RegistrationEmail;

                if (UserType == UserTypeEnum.AccountUser)
                {
                    RegistrationEmail = CustomerUserEntry.RegistrationEmail;
                    // The configuration role (Config, or Full which holds it) administers the tenant.
                    IsSystemAdministrator = CustomerUserEntry.RoleType.HasFlag(CustomerUserRoleTypesEnum.Config);
                    CustomerAccountEntry = await _applicationDataService.GetCustomerAccount(CustomerId);
                }

            }
            catch (Exception ex)
            {
                // Only UserType and CustomerId are reset here; UserName, RegistrationEmail and
                // CustomerUserEntry keep whatever was assigned before the failure.
                UserType = UserTypeEnum.Expired;
                CustomerId = string.Empty;
                _logger.LogError(ex, "Error creating user session");
            }

            // Runs on both the success and the failure path, so an Expired session is logged too.
            _logger.LogDebug("Role {userType} User {userName} Tenant {tenant} with SessionId {sessionId} has been created.", UserType.ToString(), UserName, CustomerId, SessionId);
        }

        public async Task<CustomerUserEntry> GetUserInfo(ClaimsPrincipal claimsPrincipal)
        {
            // Takes the first claim of any of the three id types in the principal's claim order,
            // not by preference among them. A principal carrying only "oid" = X yields X.
            var adUid = claimsPrincipal.Claims.FirstOrDefault(x => x.Type == "uid" || x.Type == "oid" || x.Type == _aOIDClaim)?.Value ?? string.Empty;
            if (string.IsNullOrEmpty(adUid))
            {
                throw new Exception("User claims missing oid");
            }

            // Missing claims become empty strings, so the comparisons and stored values below use
            // "" rather than null.
            var adTenantId = claimsPrincipal.Claims.FirstOrDefault(x => x.Type == _adTenantIdClaim)?.Value ?? string.Empty;
            var adEmailAddress = claimsPrincipal.Claims.FirstOrDefault(x => x.Type == "preferred_username")?.Value ?? string.Empty;
            var adFirstName = claimsPrincipal.Claims.FirstOrDefault(x => x.Type == "preferred_username")?.Value ?? string.Empty;
            var adLastName = claimsPrincipal.Claims.FirstOrDefault(x => x.Type == "preferred_username")?.Value ?? string.Empty;
            // The name claim type is matched case-insensitively by upper-casing it.
            var adUserName = claimsPrincipal?.Claims.FirstOrDefault(x => x.Type.ToUpper() == "NAME")?.Value ?? string.Empty;

            // Every customer user is loaded and then filtered in memory.
            var customerUsers = await _applicationDataService.GetAllCustomerUsers();
            // Tenant id must match exactly, while the UID is compared case-insensitively; a stored
            // "ABC" matches a claim of "abc".
            var customerUser = customerUsers.FirstOrDefault(x => x.LastKnownTenantId == adTenantId && x.LastKnownUID?.ToLower() == adUid.ToLower());

            if (customerUser == null)
            {
                _logger.LogDebug("User not found by AuthTenantId '{adTenantId}' and AuthUid '{authUid}'", adTenantId, adUid);
                // First-login fallback: an entry whose account tenant matches, that has no UID
                // recorded yet, and whose registration email equals preferred_username ignoring
                // case. Because LastKnownUID is written below, later logins succeed through the
                // first lookup.
                customerUser = customerUsers.FirstOrDefault(x => x.CustomerAccountOidcConfiguration?.AuthTenantId == adTenantId && string.IsNullOrEmpty(x.LastKnownUID) && x.RegistrationEmail.ToLower() == adEmailAddress.ToLower());
                if (customerUser == null)
                {
                    _logger.LogDebug("User still not found by AuthTenantId '{adTenantId}' and RowKey '{authUid}'", adTenantId, adEmailAddress);
                    // Initialize turns this null into its "User not found" failure.
                    return null;
                }

                _logger.LogDebug("User found using RowKey, welcome to your first SoltaRo login '{emailAddress}'", adEmailAddress);
            }

            // Computed before the fields are overwritten, so it compares the stored values with
            // the claims. If all six match, nothing is written.
            var hasChanged = (customerUser.LastKnownUID != adUid || customerUser.LastKnownTenantId != adTenantId || customerUser.LastKnownEmail != adEmailAddress || customerUser.LastKnownFirstName != adFirstName || customerUser.LastKnownLastName != adLastName || customerUser.LastKnownUserName != adUserName);

            //Always insure we have the newest data
            customerUser.LastKnownUID = adUid;
            customerUser.LastKnownTenantId = adTenantId;
            customerUser.LastKnownEmail = adEmailAddress;
            customerUser.LastKnownFirstName = adFirstName;
            customerUser.LastKnownLastName = adLastName;
            customerUser.LastKnownUserName = adUserName;

            if (hasChanged)
            {
                _logger.LogDebug("User Auth information changed, recording new information '{@azureUser}'", customerUser);
                // The entry is saved only when a field differs, which avoids a store write on
                // every login.
                await _applicationDataService.UpdateCustomerUser(customerUser);
            }
            return customerUser;
        }

        public void InitializeAsSystem(string workspaceId)
        {
        }

        // A tenant has the one workspace that GetWorkspaceId names, so there is nothing to switch.
        public List<WorkspaceSettings> GetUserWorkspaces() => [new WorkspaceSettings { Id = GetWorkspaceId(), Name = GetWorkspaceId() }];

        /// <summary>
        /// Completes at once because the session exposes only the single "Default" workspace.
        /// </summary>
        public Task SetActiveWorkspace(string workspaceSettingsId) => Task.CompletedTask;

        public void SetWizardMode()
        {
        }

        /// <summary>
        /// Replaces the UserType that Initialize set and leaves CustomerId and the other fields
        /// unchanged.
        /// </summary>
        public void SetUserMode(UserTypeEnum userType) => UserType = userType;

        /// <summary>
        /// Set by Initialize from GetUserInfo. It is null when no entry matched, and stays unset if
        /// GetUserInfo throws.
        /// </summary>
        public CustomerUserEntry CustomerUserEntry { get; private set; }
        /// <summary>
        /// Loaded by Initialize for AccountUser sessions using CustomerId.
        /// </summary>
        public CustomerAccountEntry CustomerAccountEntry { get; set; }
    }
}
