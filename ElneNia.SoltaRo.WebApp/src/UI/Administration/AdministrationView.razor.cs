/*
 * Builds the administration navigation tree for the current user's role, tracks the selected item,
 * and hands that item's component parameters to a dynamic editor pane. Startup, reloads, additions
 * and deletions all go through LoadTree, which rebuilds the tree and then selects an item by id,
 * falling back to the "serverSettings" entry. Every selection passes through
 * NavigateAwayFromCurrentPage, which asks for confirmation when the open pane reports unsaved
 * changes. Each pane receives two callbacks, so it can move to another item or reload the tree
 * from inside.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.Administration.Model;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using System.Collections.Concurrent;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Administration
{
    public partial class AdministrationView : ComponentBase
    {
        [Inject]
        private IServerLicenseProvider _serverLicenseProvider { get; set; }

        [Inject]
        private IUserSession _userSession { get; set; }

        [Inject]
        private IDistributorRepositoryService _distributorRepositoryService { get; set; }

        [Inject]
        private ISoltaRoDataService _soltaRoDataService { get; set; }

        [Inject]
        private IDatasourceRepositoryService _datasourceRepositoryService { get; set; }

        [Inject]
        private ISourceReportRepositoryService _sourceReportRepositoryService { get; set; }

        [Inject]
        private IDebugSettingsService _debugSettings { get; set; }

        [Inject]
        private IJSRuntime _jsRuntime { get; set; }

        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        [Inject]
        IDialogService _dialogService { get; set; }

        /// <summary>
        /// Read once from the debug settings in OnInitializedAsync.
        /// </summary>
        private bool _qaMode;

        public List<AdminNavigation> TreeHierarchy { get; set; } = new List<AdminNavigation>();
        /// <summary>
        /// IsDirty reads the rendered pane through this reference. When it or its instance is null,
        /// or the instance is not an IAdministrationPane, the page counts as clean.
        /// </summary>
        public DynamicComponent EditorPane { get; set; }
        public AdminNavigation SelectedNavigationItem { get; set; }
        /// <summary>
        /// Gets a new tick-based value on every successful selection, so it changes even when the
        /// same item is chosen again.
        /// </summary>
        public string SelectedPageId { get; set; }

        public bool IsDirty
        {
            get
            {
                // Each null-conditional step can yield null, which the next line turns into false.
                var isDirty = (EditorPane?.Instance as Web.Common.UI.Administration.IAdministrationPane)?.IsDirty();

                return isDirty ?? false;
            }
        }

        [Parameter]
        public string InitialScreen { get; set; }

        /// <summary>
        /// Load errors are shown as a notification rather than thrown, so the component still
        /// renders, possibly with an empty tree.
        /// </summary>
        protected async override Task OnInitializedAsync()
        {
            try
            {
                _qaMode = _debugSettings.IsQAMode;

                await LoadTree(InitialScreen);

                await base.OnInitializedAsync();
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        private async Task OnReloadTree()
        {
            try
            {
                // Passing the current item's id keeps the selection across the rebuild. With no
                // selection the id is null, and LoadTree falls back to the default item.
                await LoadTree(SelectedNavigationItem?.Id);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Panes call this after they change stored data. The reload reselects through
        /// OnSelectItem, so a dirty pane triggers the discard prompt first. If that prompt is
        /// declined, the previously selected item object stays selected even though the tree has
        /// been rebuilt.
        /// </summary>
        private async Task CascadingStateHasChanged()
        {
            await OnReloadTree();

            StateHasChanged();
        }

        private async Task CascadingNavigateAdmin(string selectedId)
        {
            // The first item at any level whose id matches is used. An unknown id gives null, and
            // selecting null leaves no pane selected.
            var selectedItem = TreeHierarchy
                .Flatten(x => x.Items)
                .FirstOrDefault(x => x.Id == selectedId);

            await OnSelectItem(selectedItem);

            StateHasChanged();
        }

        private async Task OnSelectItem(AdminNavigation item)
        {
            try
            {
                // This runs first so that declining to discard changes leaves both SelectedPageId
                // and the selection untouched.
                var canNavigate = await NavigateAwayFromCurrentPage();
                if (!canNavigate) return;

                SelectedPageId = DateTime.Now.Ticks.ToString();
                SelectedNavigationItem = item;
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        private async Task LoadTree(string selectedId)
        {
            // The SQL and PA connections are fetched separately so that the Datasources category
            // can leave them out.
            var connections = _datasourceRepositoryService.GetConnections(false).ToList();
            var sqlConnection = _soltaRoDataService.GetSqlConnection();
            var paConnection = _soltaRoDataService.GetPAConnection();

            if (_userSession.IsSystemAdministrator)
            {
                // System administrators get five categories. Only the container categories
                // can carry an OnNewTask button in the header.
                TreeHierarchy = new List<AdminNavigation>(5)
                {
                    new AdminNavigation("systemSettings", "Administration", null)
                    {
                        // A null pane type makes this entry a plain group with no editor of its
                        // own.
                        Items = new List<AdminNavigation>(5)
                        {
                            new AdminNavigation("auditLog", "Audit Log", typeof(Panes.SystemSettings.AuditLogViewer)),
                            new AdminNavigation("authentication", "Authentication", typeof(Panes.SystemSettings.AuthenticationView)),
                            new AdminNavigation("serverSettings", "Configuration", typeof(Panes.SystemSettings.ConfigurationView)),
                            new AdminNavigation("microsoft365", "Microsoft 365", typeof(Panes.SystemSettings.Microsoft365View)),
                            new AdminNavigation("softwareVersions", "Software Versions", typeof(Panes.SystemSettings.UpgradesView))
                        }
                    },
                    new ContainerAdminNavigation("configuration", "SoltaRo Configuration")
                    {
                        Items = new List<AdminNavigation>(3)
                        {
                            new DatasourceAdminNavigation(sqlConnection),
                            new DatasourceAdminNavigation(paConnection),
                            new AdminNavigation("soltaRoConfig", "App Settings", typeof(Panes.SystemSettings.AppConfigurationView))
                        }
                    },
                    // The datasource connections that the SoltaRo Configuration category does not show.
                    new ContainerAdminNavigation("datasources", "Datasources", OnNewDatasource)
                    {
                        Items = connections.Where(x => x.Id != sqlConnection.Id && x.Id != paConnection.Id)
                            .Select(x => (AdminNavigation)new DatasourceAdminNavigation(x) { HasDelete = true }).ToList()
                    },
                    new ContainerAdminNavigation("reportProviders", "Report Providers", OnNewReportProvider)
                    {
                        Items = _sourceReportRepositoryService.GetSourceReportProviderSettings().Select(x => (AdminNavigation)new ReportProviderAdminNavigation(x)).ToList()
                    },
                    // Each registered distributor's settings, enabled or not, so that its own pane
                    // can enable and set it.
                    new AdminNavigation("integrations", "Integrations", null)
                    {
                        Items = PluginFactoryService.GetPluginDistributionInfos()
                            .Select(x => (AdminNavigation)new DistributorAdminNavigation(_distributorRepositoryService.GetDistributorSettings(x.DistributionId)))
                            .ToList(),
                    },
                };
            }
            else if (_userSession.IsWorkspaceAdministrator)
            {
                // Workspace administrators get an empty tree, as does every other user in the else
                // branch. The lookups below then find nothing, and null is selected.
                TreeHierarchy = new List<AdminNavigation>();
            }
            else
            {
                TreeHierarchy = new List<AdminNavigation>();
            }

            // The new tree is rendered before selecting, because OnSelectItem may wait on a
            // confirmation dialog. InvokeAsync runs the render on the component's dispatcher.
            await InvokeAsync(StateHasChanged);

            var flatTreeHierarchy = TreeHierarchy.Flatten(x => x.Items);
            // Worked case: the id "datasources" selects that container. A null or unknown id finds
            // nothing, so "serverSettings", the Configuration pane under Administration, is
            // chosen.
            var selectedAdmin = flatTreeHierarchy.FirstOrDefault(x => x.Id == selectedId);
            var defaultAdmin = flatTreeHierarchy.FirstOrDefault(x => x.Id == "serverSettings");

            await OnSelectItem(selectedAdmin ?? defaultAdmin);
        }

        private async Task OnNewDatasource()
        {
            try
            {
                // The dialog's result data is expected to be the connection Type to create. A
                // cancelled dialog or any other data ends the method without a change.
                var dialog = await _dialogService.ShowAsync<Panes.Datasources.NewDatasourceDialog>("New Datasource");
                var result = await dialog.Result;
                if (result.Canceled || result.Data is not Type connectionType) return;

                // As the wizard's new connections: stored disabled, named "New " plus the type name.
                if (Activator.CreateInstance(connectionType) is IDatasourceConnection connection)
                {
                    connection.Enabled = false;
                    connection.FriendlyName = "New " + connection.ConnectionTypeName;
                    // The instance returned by the repository is used to build the id of the item
                    // to select.
                    connection = _datasourceRepositoryService.AddConnection(connection);
                    // The reload selects the new connection's item so the user can configure it
                    // straight away.
                    await LoadTree(DatasourceAdminNavigation.CreateId(connection));
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        private async Task OnNewReportProvider()
        {
            try
            {
                var dialog = await _dialogService.ShowAsync<Panes.ReportProviders.NewReportProviderDialog>("New Report Provider");
                var result = await dialog.Result;
                if (result.Canceled || result.Data is not Type settingsType) return;

                // As the other new items: stored disabled, named "New " plus the type name.
                if (Activator.CreateInstance(settingsType) is ISourceReportProviderSettings providerSettings)
                {
                    providerSettings.Enabled = false;
                    providerSettings.RootDisplayName = "New " + providerSettings.ProviderTypeDisplayName;
                    // The same setter that saves existing providers stores the new one. The tree
                    // is then reloaded with the new provider selected.
                    _sourceReportRepositoryService.SetSourceReportProviderSettings(providerSettings);
                    await LoadTree(ReportProviderAdminNavigation.CreateId(providerSettings));
                }
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Returns true when nothing is selected, when the pane is clean, or when the user agrees
        /// to discard changes. On true it clears the selection, so callers must set a new one
        /// themselves.
        /// </summary>
        private async Task<bool> NavigateAwayFromCurrentPage()
        {
            if (SelectedNavigationItem is null) return true;

            var isDirty = IsDirty;

            if (isDirty)
            {
                // Answering no keeps the current item and its unsaved edits in place.
                var navigateAway = await _notificationService.ShowConfirm("Save Changes", "Changes will be discarded, do you wish to leave this page?");

                if (!navigateAway) return false;
            }

            SelectedNavigationItem = null;

            return true;
        }

        private async Task DeleteItem(AdminNavigation item)
        {
            try
            {
                // The open pane is left whichever item is deleted, so its unsaved changes are
                // confirmed first.
                var canNavigate = await NavigateAwayFromCurrentPage();
                if (!canNavigate) return;

                SelectedNavigationItem = null;

                // Each branch asks its own delete confirmation. Declining returns at once, leaving
                // the selection cleared and the tree not reloaded. An item of any other type is
                // deleted from nothing and only triggers the reload.
                if (item is DatasourceAdminNavigation datasourceAdminNavigation)
                {
                    var deleteConnection = await _notificationService.ShowConfirm("Delete Connection", $"Are you sure you want to delete the connection '{datasourceAdminNavigation.StoredConnection.FriendlyName}'?");
                    if (!deleteConnection) return;
                    _datasourceRepositoryService.Remove(datasourceAdminNavigation.StoredConnection.Id);
                }
                else if (item is ReportProviderAdminNavigation reportProviderAdminNavigation)
                {
                    var deleteProvider = await _notificationService.ShowConfirm("Delete Report Provider", $"Are you sure you want to delete the report provider '{reportProviderAdminNavigation.ProviderSettings.RootDisplayName}'?");
                    if (!deleteProvider) return;
                    // Report providers are removed by their ProviderInstanceID, and connections by
                    // their Id.
                    _sourceReportRepositoryService.RemoveSourceReportProviderSettings(reportProviderAdminNavigation.ProviderSettings.ProviderInstanceID);
                }

                // SelectedNavigationItem is null at this point, so LoadTree selects the default
                // Configuration pane.
                await LoadTree(SelectedNavigationItem?.Id);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        private IDictionary<string, object> GetSelectedNavigationItemParameters()
        {
            // ToDictionary builds a new dictionary, so the keys added below never change the
            // item's own parameters. A missing item or missing parameters gives null, which the
            // next line replaces with an empty dictionary.
            var parameters = SelectedNavigationItem?.ComponentParameters?.ToDictionary(x => x.Key, x => x.Value);
            parameters ??= new Dictionary<string, object>();

            // The indexer overwrites any same-named entry from the item, so these two callbacks
            // always reach the pane.
            parameters["CascadingNavigateAdmin"] = new Func<string, Task>(CascadingNavigateAdmin);
            parameters["CascadingStateHasChanged"] = new Func<Task>(CascadingStateHasChanged);

            return parameters;
        }
    }
}
