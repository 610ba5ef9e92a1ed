/*
 * Code-behind for an administration pane that manages permission entries (an email address or role
 * name each) and user accounts: adding, deleting, enabling, granting admin access, mapping to a
 * Planning Analytics user, resetting passwords and unlocking accounts. Each action writes to the
 * authentication repository at once, so the pane's save does nothing and its validation only
 * requires an enabled admin entry to remain. Handlers subscribed during initialization reload
 * accounts and re-render when the license or security data changes, and Dispose detaches them.
 * Workspace settings are loaded sorted by name and reloaded when the workspaces sidebar closes.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Web.Common.UI.Administration;
using ElneNia.SoltaRo.Web.Common.UI.Dialogs;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars;
using ElneNia.Utils.Static.LinqExtensions;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings
{
	public partial class AuthenticationView : BaseAdministrationPane, IDisposable
	{
		[Inject]
		private IUserScopedPluginServiceProviderHost _pluginServiceProviderHost { get; set; }

		[Inject]
		private IDialogService _dialogService { get; set; }

		[Inject]
		private IWorkspaceRepositoryService _workspaceRepositoryService { get; set; }

		[Inject]
		private ISoltaRoDataService _soltaRoDataService { get; set; }

		[Inject]
		private IAuthenticationRepositoryService _authenticationRepositoryService { get; set; }

		[Inject]
		private IAuditCustomerUserSessionActivityService _userSessionActivity { get; set; }

		[Inject]
		private IServerLicenseProvider _serverLicenseProvider { get; set; }

		[Inject]
		private IUserNotifyService _notificationService { get; set; }

		public string EnabledUsersMessage => "Enabled";

		public List<WorkspaceSettings> WorkspaceData { get; set; }

		/// <summary>
		/// Re-queries the repository on every read, so the list and EnabledCount always reflect the
		/// latest stored state rather than a cached copy.
		/// </summary>
		public IEnumerable<PermissionSet> AccountData => _authenticationRepositoryService.GetPermissionSets().ToList();

		public int EnabledCount => _authenticationRepositoryService.GetPermissionSets().Count(x => x.Enabled);

        /// <summary>
        /// Filled during initialization and refreshed by OnSecurityUpdated; GetApplicationUser
        /// searches this list.
        /// </summary>
        public List<IApplicationUser> UserAccounts { get; set; }

        protected override async Task OnInitializedAsync()
		{
			// One handler serves both events; Dispose removes both subscriptions.
			_serverLicenseProvider.OnLicenseUpdated += OnSecurityUpdated;
			_authenticationRepositoryService.OnSecurityUpdated += OnSecurityUpdated;
			LoadWorkspaceViewModels();
			UserAccounts = _authenticationRepositoryService.GetAccounts();
			await base.OnInitializedAsync();
		}

		private void OnSecurityUpdated()
		{
			UserAccounts = _authenticationRepositoryService.GetAccounts();
			// The events may be raised outside the renderer's context, so the re-render is
			// dispatched through InvokeAsync; the returned task is not awaited.
			this.InvokeAsync(this.StateHasChanged);
		}

		private void LoadWorkspaceViewModels()
		{
			WorkspaceData = _workspaceRepositoryService.GetAllWorkspaceSettings().OrderBy(x => x.Name).ToList();
		}

		protected override string SerializeCurrentSettings()
		{
			//no settings on this pane
			return string.Empty;
		}

		protected override void CheckThrowValid()
		{
			// Called with no id, so no entry is excluded and the check passes whenever any enabled
			// admin entry exists.
			CheckAtLeast1AdminPermission();
		}

		protected override Task PerformSave()
		{
			//all updates happen immediately - no save required
			return Task.CompletedTask;
		}

		private IApplicationUser GetApplicationUser(PermissionSet permission)
		{
			// Returns null when no loaded account shares the permission's id.
			return UserAccounts.FirstOrDefault(x => x.Id == permission.Id);
		}

		private async Task OnAddPermission()
		{
			try
			{
				var accountName = await _notificationService.ShowPrompt("New Permission", "Enter an email address or role name", "");

				// An empty or null answer aborts before anything is created or audited.
				if (string.IsNullOrEmpty(accountName))
					return;

				_authenticationRepositoryService.CreatePermissionSet(accountName);
				await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.System, AuditUserSessionTypeEnum.Create, accountName, $"The permission '{accountName}' was created");
				
				// Grants every permission membership in every workspace, as admin or member
				// depending on its IsAdmin flag.
				PopulateWorkspaceMembershipForAllUsers();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		private async Task OnDeletePermission(PermissionSet permission)
		{
			try
			{
				var confirmed = await _notificationService.ShowConfirm("Delete Permission", $"Are you sure you would like to delete the entry '{permission.Name}'?");
				if (!confirmed)
					return;

				// The inner block wraps any failure, including the admin check, in a message
				// naming the permission; the outer catch then displays it.
				try
				{
					// Excluding this id makes deletion fail when it is the last enabled admin.
					// With A (enabled admin) and B (enabled non-admin), deleting A throws and
					// deleting B succeeds.
					CheckAtLeast1AdminPermission(permission.Id);

					_authenticationRepositoryService.DeletePermissionSet(permission.Id);
					await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.System, AuditUserSessionTypeEnum.Delete, permission.Name, $"The permission account '{permission.Name}' was deleted");
				}
				catch (Exception e)
				{
					throw new Exception($"Unable to delete the permission '{permission.Name}'.", e);
				}
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		private async Task OnMappedUserChange(PermissionSet applicationUser)
		{
			try
			{
				// The audit entry is recorded before the save, so a failing save still leaves an
				// audit record.
				await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.System, AuditUserSessionTypeEnum.Update, applicationUser.Name, $"The permission '{applicationUser.Name}' was updated for user mappings.");
				_authenticationRepositoryService.SetPermissionSet(applicationUser);
            }
			catch (Exception ex)
			{
				applicationUser.Enabled = true;
				_notificationService.ShowError(ex);
			}
		}

		private async Task OnSelectPAUser(PermissionSet permissionSet)
		{
			try
			{
				// The Planning Analytics connection's friendly name selects the TM1 provider whose
				// users are offered, sorted by display name.
				var connectionName = _soltaRoDataService.GetPAConnection().FriendlyName;

				var tmProvider = _pluginServiceProviderHost.GetPluginServiceProvider<TM1ServiceProvider>();

				ITM1Provider provider = tmProvider.GetTM1Provider(connectionName);

				var users = provider.GetUserList().Select(x => x.DisplayName).OrderBy(x => x).ToList();

				var userDialog = await _dialogService.ShowAsync<SelectItemDialog>($"Select the Planning Analytics User Id for {permissionSet.Name}", new DialogParameters { { "Text", "User" }, { "Items", users } }, new DialogOptions { MaxWidth = MaxWidth.Small, Position = DialogPosition.Center, CloseOnEscapeKey = true });
				var userResult = await userDialog.GetReturnValueAsync<string>();

				// A dismissed dialog or empty choice leaves the existing mapping untouched.
				if (string.IsNullOrEmpty(userResult))
					return;

				permissionSet.MappedPAUserId = userResult;

				await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.System, AuditUserSessionTypeEnum.Update, permissionSet.Name, $"The permission '{permissionSet.Name}' was updated for user mappings.");
				_authenticationRepositoryService.SetPermissionSet(permissionSet);
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		private async Task OnPermissionEnabledChanged(PermissionSet applicationUser)
		{
			try
			{
				// Excludes this entry, so the change is refused when no other enabled admin
				// exists, e.g. disabling A while it is the only enabled admin.
				CheckAtLeast1AdminPermission(applicationUser.Id);
				
				await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.System, AuditUserSessionTypeEnum.Update, applicationUser.Name, $"The permission '{applicationUser.Name}' was updated");
				_authenticationRepositoryService.SetPermissionSet(applicationUser);
            }
			catch (Exception ex)
			{
				// The bound flag may already have been switched off by the UI; it is set back to
				// enabled so the display matches the refused change.
				applicationUser.Enabled = true;
				_notificationService.ShowError(ex);
			}
		}

		private void CheckAtLeast1AdminPermission(string id = null)
		{
			// Any returns false on an empty list, so with no permission entries at all this
			// throws.
			var exists = _authenticationRepositoryService.GetPermissionSets().Any(x => x.Id != id && x.Enabled && x.IsAdmin);
			if (!exists)
				throw new Exception("At least one entry with administrative rights must be enabled.");
		}

		private async Task OnPermissionAdminAccessChanged(PermissionSet permission)
		{
			try
			{
				// Only removing admin access is checked; granting it needs no guard.
				if (!permission.IsAdmin)
				{
					var exists = _authenticationRepositoryService.GetPermissionSets().Any(x => x.Id != permission.Id && x.Enabled && x.IsAdmin);
					if (!exists)
					{
						// The binding has already cleared IsAdmin, so it is restored before
						// throwing to keep the entry as it was.
						permission.IsAdmin = true;
						throw new Exception("At least one entry with administrative rights must be enabled.");
					}
				}

				// Unlike the other handlers, this saves before recording the audit entry.
				_authenticationRepositoryService.SetPermissionSet(permission);

				await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.System, AuditUserSessionTypeEnum.Update, permission.Name, $"The permission '{permission.Name}' was updated");
				
				PopulateWorkspaceMembershipForAllUsers();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		private async Task OnResetPassword(IApplicationUser applicationUser)
		{
			try
			{
				var confirmed = await _notificationService.ShowConfirm("Reset Password", $"Are you sure you would like to reset the password for account '{applicationUser.NormalizedEmail}'?");
				if (!confirmed)
					return;

				// Only the account id is passed; the alert text states the password becomes blank
				// and must be changed at next logon.
				_authenticationRepositoryService.ResetPassword(applicationUser.Id);

				//this user does not need to be informed it was reset until next login			
				await _notificationService.ShowAlert("Reset Password", $"Password has been reset to blank. The user will be prompted to change this during the next logon.");
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		private async Task OnUnlockAccount(IApplicationUser applicationUser)
		{
			try
			{
				var confirmed = await _notificationService.ShowConfirm("Unlock Account", $"Are you sure you would like to unlock the account '{applicationUser.NormalizedEmail}'?");
				if (!confirmed)
					return;

				_authenticationRepositoryService.UnlockAccount(applicationUser.Id);
				await _notificationService.ShowAlert("Unlock Account", $"The user has been unlocked.");
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		private void PopulateWorkspaceMembershipForAllUsers()
		{
			// Always passes true, so this only adds memberships and never removes them. Every
			// workspace is saved once per permission, so 3 permissions and 4 workspaces mean 12
			// saves.
			foreach (var user in AccountData)
			{
				foreach (var workspace in WorkspaceData)
				{
					UpdateWorkspaceMembership(workspace, user, true,user.IsAdmin);
				}
			}
		}

		private void UpdateWorkspaceMembership(WorkspaceSettings workspaceSettings, PermissionSet applicationUser, bool value, bool isAdmin)
		{
			try
			{
				// The admin flag chooses between the workspace's admin list and member list; value
				// says whether the id is added or removed.
				if (isAdmin)
				{
					workspaceSettings.SetAdmin(applicationUser.Id, value);
				}
				else
				{
					workspaceSettings.SetMember(applicationUser.Id, value);
				}
				
				// Persists the whole workspace settings object after each single change; errors
				// are shown per call, so a caller's loop carries on.
				_workspaceRepositoryService.SetWorkspaceSettings(workspaceSettings);
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		private string GetWorkspaceListDisplay(PermissionSet permission, bool isAdmin)
		{
			try
			{
				// isAdmin selects which list is searched; no match yields the placeholder text and
				// any failure yields an empty string.
				var workspaces = WorkspaceData.Where(x => isAdmin ? x.HasAdmin(permission.Id) : x.HasMember(permission.Id)).ToList();
				if (!workspaces.Any())
					return "Select Workspaces...";

				return workspaces.Select(x => x.Name).ToDelimitedList(", ");
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		protected async Task OnShowWorkspaces()
		{
			// Reloading on close picks up workspaces added, renamed or removed in the sidebar.
			await ShowSidebarWithClose(typeof(WorkspacesSidebarAdvancedView), LoadWorkspaceViewModels);
		}

		protected async Task OnShowAuthenticationProvider()
		{
			// The save callback casts the sidebar instance and delegates saving to it.
			await ShowSidebarWithSave(typeof(AuthenticationViewAdvancedView), async (instance) => await (instance as AuthenticationViewAdvancedView).PerformSave());
		}

		public void Dispose()
		{
			_serverLicenseProvider.OnLicenseUpdated -= OnSecurityUpdated;
			_authenticationRepositoryService.OnSecurityUpdated -= OnSecurityUpdated;
		}
	}
}
