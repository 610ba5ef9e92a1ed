using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User
{
    /// <summary>
    /// Per-session identity and workspace state; the workspace id and the user mode can change
    /// within one session.
    /// </summary>
    public interface IUserSession
    {
        /// <summary>
        /// Gets the workspace identifier.
        /// </summary>
        /// <returns>Unique identifier for the current user session's active workspace</returns>
        string GetWorkspaceId();

        /// <summary>
        /// Gets the System User Session identifier.
        /// </summary>
        /// <value>
        /// Unique identifier for this user session.
        /// </value>
        string SessionId { get; }
        /// <summary>
        /// Gets the System User Session Customer Account identifier.
        /// </summary>
        /// <value>
        /// Unique identifier for this user session's context account.
        /// </value>
        string CustomerId { get; }
        /// <summary>
        /// Gets the System User Session User Account identifier.
        /// </summary>
        /// <value>
        /// Unique identifier for this user session's context active user account.
        /// </value>
        string UserId { get; }
        /// <summary>
        /// Gets the System User Session User Account email.
        /// </summary>
        /// <value>
        /// The email of the user account in this session.
        /// </value>
        string UserName { get; }
        /// <summary>
        /// Institutional username for contribution user sessions.
        /// </summary>
        string MappedPAUserName { get; }
        /// <summary>
        /// Institutional username for contribution user sessions.
        /// </summary>
        string MappedSqlUserName { get; }
        /// <summary>
        /// Gets value indicating whether the user session context user is a member of the 
        /// system administrator security group.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is administrator user session; otherwise, <c>false</c>.
        /// </value>
        bool IsSystemAdministrator { get; }
        /// <summary>
        /// Bool value that indicates whether the active user is an administrator of the active workspace.  Available setting to configure per contribution user contact.
        /// </summary>
        bool IsWorkspaceAdministrator { get; }
        /// <summary>
        /// True when the user can reach more than one workspace, so a workspace choice can be
        /// offered.
        /// </summary>
        bool HasMultipleWorkspaces { get; }

        /// <summary>
        /// Gets the specified meta data component.
        /// </summary>
        T GetMetadata<T>() where T : class, ISerializableType, new();

        /// <summary>
        /// Sets the specified meta data component.
        /// </summary>
        /// <param name="item">The item.</param>
        void SetMetadata<T>(T item) where T : class, ISerializableType, new();

        /// <summary>
        /// Mode set by SetUserMode, InitializeAsSystem or SetWizardMode; None is the enum default
        /// before any is set.
        /// </summary>
        UserTypeEnum UserType { get; }
        string RegistrationEmail{ get; set; }

        /// <summary>
        /// Workspaces this user may switch to through SetActiveWorkspace.
        /// </summary>
        List<WorkspaceSettings> GetUserWorkspaces();
        /// <summary>
        /// Binds the session to a workspace with no signed-in user, as UserTypeEnum.System.
        /// </summary>
        void InitializeAsSystem(string workspaceId);
        /// <summary>
        /// Asynchronous, so await it before reading GetWorkspaceId or workspace-scoped data.
        /// </summary>
        Task SetActiveWorkspace(string workspaceSettingsId);
        void SetWizardMode();
        void SetUserMode(UserTypeEnum userType);

        /// <summary>
        /// Contribution contact this session acts as; settable, unlike the identity properties
        /// above.
        /// </summary>
        string ContributionContactId { get; set; }
    }

    /// <summary>
    /// None is 0, the default for an uninitialised session; keep it first if values are stored as
    /// numbers.
    /// </summary>
    public enum UserTypeEnum
    {
        None,
        TenantUser,
        StaffUser,
        UnknownUser,
        System,
        Unauthorized,

        // names the web app's sessions and views use for the same types: on-prem the signed-in
        // workspace user, in the cloud the customer's account user and the staff employee
        Uninitialized = None,
        Anonymous = None,
        Customer = TenantUser,
        AccountUser = TenantUser,
        Workspace = TenantUser,
        User = TenantUser,
        Admin = TenantUser,
        Employee = StaffUser,
        Unknown = UnknownUser,
        Invalid = Unauthorized,
        Expired = Unauthorized
    }
}
