/*
 * Runs an administration screen with a fixed navigation tree, a current selection and a hosted
 * editor pane that can report unsaved changes. Initialization and reloads both rebuild the tree in
 * LoadTree, which picks an item by id and passes it to OnSelectItem. Each selection first goes
 * through NavigateAwayFromCurrentPage, which asks for confirmation when the pane is dirty and
 * clears the current item before the new one is set. The hosted pane gets two callbacks in its
 * parameters, so it can ask to move to another item or to reload the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Administration;
using ElneNia.SoltaRo.WebApp.UI.Administration.Model;
using MudBlazor;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings;

namespace ElneNia.SoltaRo.WebApp.UI.Administration
{
    public partial class LoadBalancerAdministrationView : ComponentBase
    {
        // Injections
        [Inject]
        private IUserNotifyService _notificationService { get; set; } = null;
        [Inject]
        private IDialogService _dialogService { get; set; } = null;

        #region Properties ///////////////////////////////////////////////////////////////////////////////////////
        public DynamicComponent EditorPane { get; set; }
        public List<AdminNavigation> TreeHierarchy { get; set; } = new List<AdminNavigation>();
        public AdminNavigation SelectedNavigationItem { get; set; }
        public string SelectedPageId { get; set; }
        /// <summary>
        /// False when no pane is rendered or its instance does not implement IAdministrationPane;
        /// only an explicit true from IsDirty counts.
        /// </summary>
        public bool IsDirty => (EditorPane?.Instance as IAdministrationPane)?.IsDirty() == true;
        #endregion ///////////////////////////////////////////////////////////////////////////////////////////////
        [Parameter]
        public string InitialScreen { get; set; } = null;

        protected override async Task OnInitializedAsync()
        {
            try
            {
                await LoadTree(InitialScreen);

                await base.OnInitializedAsync();
            }
            catch (System.Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        private async Task OnReloadTree()
        {
            try
            {
                // Passes the current item's id so the rebuilt tree selects the same page again;
                // with nothing selected the id is null and LoadTree falls back to Configuration.
                await LoadTree(SelectedNavigationItem?.Id);
            }
            catch (System.Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        private async Task CascadingStateHasChanged()
        {
            await OnReloadTree();
            StateHasChanged();
        }

        private async Task CascadingNavigateAdmin(string selectedId)
        {
            var allItems = TreeHierarchy.Flatten(x => x.Items);
            // An unknown id gives null, and unlike LoadTree there is no fallback, so the selection
            // is left empty once the current page is left.
            AdminNavigation firstNavigationItem = allItems.FirstOrDefault(x => x.Id == selectedId);

            await OnSelectItem(firstNavigationItem);
            StateHasChanged();
        }

        private async Task OnSelectItem(AdminNavigation item)
        {
            try
            {
                var result = await NavigateAwayFromCurrentPage();

                if (!result)
                    return;

                // The tick count gives a new value on every accepted selection, even when the same
                // item is chosen again.
                SelectedPageId = DateTime.Now.Ticks.ToString();
                SelectedNavigationItem = item;
            }
            catch (System.Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        private async Task LoadTree(string selectedId)
        {
            TreeHierarchy = new List<AdminNavigation>()
            {
                new AdminNavigation("systemSettings", "Administration", null, null)
                {
                    Items = new List<AdminNavigation>()
                    {
                        new AdminNavigation("serverSettings", "Configuration", typeof(LoadBalancerConfigurationView), null),
                        new AdminNavigation("softwareVersions", "Software Versions", typeof(UpgradesView), null),
                        new AdminNavigation("hostStatus", "Host Status", typeof(LoadBalancerMonitorView), null)
                    }
                }
            };
            // Renders the new tree before the selection step, which may wait on a confirmation
            // dialog.
            await InvokeAsync(StateHasChanged);

            // Select Item
            var allItems = TreeHierarchy.Flatten(x => x.Items);
            AdminNavigation firstNavigationItem = allItems.FirstOrDefault(x => x.Id == selectedId);
            // For example, InitialScreen "hostStatus" selects the monitor view, while null or an
            // id not in the tree selects Configuration.
            AdminNavigation defaultNavigationItem = allItems.FirstOrDefault(x => x.Id == "serverSettings");

            await OnSelectItem(firstNavigationItem ?? defaultNavigationItem);
        }

        private async Task<bool> NavigateAwayFromCurrentPage()
        {
            if (SelectedNavigationItem == null)
                return true;

            // The dialog appears only for a dirty pane; answering no keeps the current item and
            // makes the caller return without changing pages.
            if (IsDirty && await _notificationService.ShowConfirm("Save Changes", "Changes will be discarded, do you wish to leave this page?") == false)
                return false;

            SelectedNavigationItem = null;

            return true;
        }

        private IDictionary<string, object> GetSelectedNavigationItemParameters()
        {
            var result = SelectedNavigationItem
                ?.ComponentParameters
                ?.ToDictionary(x => x.Key, x => x.Value)
                ?? new Dictionary<string, object>();

            // Set after the copy, so these callbacks replace any parameters with the same names;
            // with no selection the dictionary holds only these two entries.
            result["CascadingNavigateAdmin"] = new Func<string, Task>(CascadingNavigateAdmin);
            result["CascadingStateHasChanged"] = new Func<Task>(CascadingStateHasChanged);

            return result;
        }
    }
}
