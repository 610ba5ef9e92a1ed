/*
 * Base Blazor component for settings panes that detects unsaved edits by comparing a serialized
 * snapshot of the settings with a fresh serialization. Derived panes supply serialization,
 * validation and saving. OnSaveChanges runs these in order, retakes the snapshot, runs the
 * AfterSave hook and then the parent's refresh callback. Any exception goes to the notification
 * service. The pane can also open help links in a new tab through JS interop and open side drawers
 * through the sidebar service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.Web.Common.Utils;

namespace ElneNia.SoltaRo.Web.Common.UI.Administration
{
	public abstract class BaseAdministrationPane : ComponentBase, IAdministrationPane
	{
		[Inject]
		public IJSRuntime JSRuntime { get; set; }

		[Inject]
		public IUserNotifyService NotificationService { get; set; }

		[Inject]
		public ISideBarService SideBarService { get; set; }

		[Parameter]
		public Func<Task> CascadingStateHasChanged { get; set; }

		[Parameter]
		public Func<string, Task> CascadingNavigateAdmin { get; set; }

		/// <summary>
		/// Snapshot taken at initialization and after each successful save;
		/// SerializeCurrentSettings must give equal strings for equal settings, or the pane reads
		/// as dirty with no edits.
		/// </summary>
		private string old_Value;

		protected override Task OnInitializedAsync()
		{
			// Settings changed after this point count as edits, so the values a pane starts from
			// need to be in place when this runs.
			old_Value = SerializeCurrentSettings();
			return base.OnInitializedAsync();
		}

		protected virtual Task AfterSave() => Task.CompletedTask;

		protected abstract string SerializeCurrentSettings();

		protected abstract Task PerformSave();

		public bool IsDirty() => old_Value != SerializeCurrentSettings();

		public bool IsSaveEnabled => this.IsDirty();

		protected abstract void CheckThrowValid();

		public async Task OnSaveChanges()
		{
			try
			{
				// Throwing here stops the save before PerformSave, and the snapshot is left
				// unchanged, so the pane stays dirty.
				CheckThrowValid();
				await PerformSave();
				// Reached only when PerformSave did not throw; a failed save keeps the old
				// snapshot and the Save button stays enabled.
				old_Value = SerializeCurrentSettings();
				await this.AfterSave();
				await this.CascadingStateHasChanged();
            }
			catch (Exception ex)
			{
                NotificationService.ShowError(ex);
			}

			// Runs on success and failure alike, so IsSaveEnabled is re-evaluated and the button
			// reflects the new snapshot.
			StateHasChanged();
		}

		public async Task OnLaunchHelp(string url)
		{
			try
			{
				await JSRuntime.LaunchNewTab(url);
			}
			catch (Exception ex)
			{
				NotificationService.ShowError(ex);
			}
		}

		protected async Task ShowSidebarWithClose(Type component, Action closeCallback = null)
		{
			await ShowSidebar("Advanced Options", component, new Dictionary<string, object>(), null, closeCallback);
		}

		protected async Task ShowSidebarWithSave(Type component, Func<object, Task> saveCallback)
		{
			await ShowSidebar("Advanced Options", component, new Dictionary<string, object>(), saveCallback, null);
		}


		/// <summary>
		/// An empty or null parameterName yields an empty parameter dictionary; the title is
		/// "Advanced Options".
		/// </summary>
		protected async Task ShowSidebar(Type component, string parameterName = null, object parameterValue = null)
		{
			Dictionary<string, object> paramList = new();
			if (!String.IsNullOrEmpty(parameterName))
			{
				paramList.Add(parameterName, parameterValue);
			}

			await ShowSidebar("Advanced Options", component, paramList);
		}

		protected async Task ShowSidebar(string title, Type component, string parameterName = null, object parameterValue = null)
		{
			Dictionary<string, object> paramList = new();
			if (!String.IsNullOrEmpty(parameterName))
			{
				paramList.Add(parameterName, parameterValue);
			}

			await ShowSidebar(title, component, paramList);
		}

		/// <summary>
		/// ShowSave is true only when a save callback is given, and a missing close callback falls
		/// back to StateHasChanged so the pane re-renders when the drawer closes; the drawer opens
		/// synchronously and an already completed task is returned.
		/// </summary>
		protected Task ShowSidebar(string title, Type component, Dictionary<string, object> parameters, Func<object, Task> saveCallback = null, Action closeCallback = null)
		{
			try
			{
				SideBarOptions options = new()
				{
					ComponentType = component,
					Parameters = parameters,
					Title = title,
					ShowSave = saveCallback != null,
					CloseCallback = closeCallback ?? StateHasChanged,
					SaveCallback = saveCallback
				};
				SideBarService.OpenDrawer(options);
			}
			catch (Exception ex)
			{
				NotificationService.ShowError(ex);
			}
			return Task.CompletedTask;
		}
	}

}
