/*
 * Runs the same selection-and-placeholder flow as the plugin connection step, but first saves the
 * SQL connection edited in _connectionView. Placeholder connections for selected plugin types that
 * lack one are added only after the view reports no pending changes. The wizard then advances.
 * Errors at any point are shown through the notification service and the step is kept.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections.UI;
using ElneNia.SoltaRo.WebApp.UI.ConfigWizard.Controls;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.Web.Common.UI.Notification;

namespace ElneNia.SoltaRo.WebApp.UI.ConfigWizard
{
    public partial class SQLServer: WizardStepBase
    {
        [Inject] private IDatasourceRepositoryService _datasourceRepositoryService { get; set; }

        [Inject] private ISoltaRoDataService _soltaRoDataService { get; set; }

        [Inject] private IUserNotifyService _notificationService { get; set; }

        private List<WizardSelectionItem> _items = new List<WizardSelectionItem>();

        /// <summary>
        /// Must be assigned before SaveAndNavigate runs. If it is still null, the first call on it
        /// throws, and the error only surfaces as a notification.
        /// </summary>
        private SqlNativeConnectionView _connectionView;

        protected override Task OnInitializedAsync()
        {
            var sqlDatasource = AddOrGetSqlDatasource();

            var availableConnections = _datasourceRepositoryService.GetConnections(false);

            var availableConnectionsInfo = PluginFactoryService.GetPluginConnectionInfos();

            foreach (var pluginConnectionInfo in availableConnectionsInfo)
            {
                // A type counts as configured when an existing connection's runtime type is the
                // same as, or a base of, the plugin's stored connection type.
                var isConfigured = availableConnections.Any(x => x.GetType().IsAssignableFrom(pluginConnectionInfo.StoredConnectionType));

                _items.Add(new WizardSelectionItem(pluginConnectionInfo.ConnectionName, pluginConnectionInfo.ConnectionName, pluginConnectionInfo.ImageName, isConfigured));
            }

            return base.OnInitializedAsync();
        }

        /// <summary>
        /// Only reads the existing SQL connection from the data service; nothing is created here.
        /// The return type allows the result to be null.
        /// </summary>
        private ISQLStoredConnection? AddOrGetSqlDatasource()
        {           
            return _soltaRoDataService.GetSqlConnection();
        }

        private async Task SaveAndNavigate()
        {
            try
            {
                // The connection string typed in the view is stored first; a refused save keeps the step.
                await _connectionView.OnSaveChanges();
                // Because this check comes before the loop, a refused save also adds no
                // placeholder connections.
                if (_connectionView.IsDirty())
                    return;

                var selectedItems = _items.Where(x => x.IsSelected).ToList();

                foreach (var item in selectedItems)
                {
                    // The repository is re-read for each item, and the item's provider type is
                    // compared with each connection's type name. Any match leaves that type
                    // untouched.
                    var connection = _datasourceRepositoryService.GetConnections(false).FirstOrDefault(x => x.ConnectionTypeName == item.ProviderType);

                    if (connection == null)
                    {
                        var availableConnectionsInfo = PluginFactoryService.GetPluginConnectionInfos();

                        var connectionInfo = availableConnectionsInfo.FirstOrDefault(x => x.ConnectionName == item.ProviderType);

                        if (connectionInfo != null)
                        {
                            // A type without a public parameterless constructor throws here and
                            // stops the loop, keeping placeholders already added for earlier
                            // items. Types that do not implement IDatasourceConnection are
                            // skipped.
                            if (Activator.CreateInstance(connectionInfo.StoredConnectionType) is IDatasourceConnection datasourceConnection)
                            {
                                // Placeholders are disabled and named "New " plus the type name,
                                // for example "New X".
                                datasourceConnection.Enabled = false;
                                datasourceConnection.FriendlyName = "New " + datasourceConnection.ConnectionTypeName;

                                _datasourceRepositoryService.AddConnection(datasourceConnection);
                            }
                        }
                    }                    
                }

                await NavigateToNextStep();
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

    }
}
