/*
 * Offers one selectable item per plugin connection type and marks the types already present in the
 * datasource repository. On save, it adds a disabled placeholder connection for each selected type
 * that has none yet, then moves to the next wizard step. OnInitializedAsync fills _items once, and
 * SaveAndNavigate reads the selection flags back from that same list. Any exception is shown as a
 * notification and the step stays where it is.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.WebApp.UI.ConfigWizard.Controls;
using ElneNia.SoltaRo.Web.Common.UI.Notification;

namespace ElneNia.SoltaRo.WebApp.UI.ConfigWizard
{
    public partial class PAServer: WizardStepBase
    {
        [Inject] private IDatasourceRepositoryService _datasourceRepositoryService { get; set; }   

        [Inject] private IUserNotifyService _notificationService { get; set; }

        /// <summary>
        /// Built once during initialisation and read again during save, so the selection state
        /// lives on these items between the two calls.
        /// </summary>
        private List<WizardSelectionItem> _items = new List<WizardSelectionItem>();

        protected override Task OnInitializedAsync()
        {
            var availableConnections = _datasourceRepositoryService.GetConnections(false);

            var availableConnectionsInfo = PluginFactoryService.GetPluginConnectionInfos();

            foreach (var pluginConnectionInfo in availableConnectionsInfo)
            {
                // A type counts as configured when its stored connection type is the same as, or
                // derives from, the runtime type of some existing connection.
                var isConfigured = availableConnections.Any(x => x.GetType().IsAssignableFrom(pluginConnectionInfo.StoredConnectionType));

                _items.Add(new WizardSelectionItem(pluginConnectionInfo.ConnectionName, pluginConnectionInfo.ConnectionName, pluginConnectionInfo.ImageName, isConfigured));
            }

            return base.OnInitializedAsync();
        }

        private async Task SaveAndNavigate()
        {
            try
            {
                var selectedItems = _items.Where(x => x.IsSelected).ToList();

                foreach (var item in selectedItems)
                {
                    // The repository is queried again for each selected item, and the item's
                    // provider type is compared with each connection's type name. Any match means
                    // nothing is added for that item.
                    var connection = _datasourceRepositoryService.GetConnections(false).FirstOrDefault(x => x.ConnectionTypeName == item.ProviderType);

                    if (connection == null)
                    {
                        var availableConnectionsInfo = PluginFactoryService.GetPluginConnectionInfos();

                        var connectionInfo = availableConnectionsInfo.FirstOrDefault(x => x.ConnectionName == item.ProviderType);

                        if (connectionInfo != null)
                        {
                            // CreateInstance needs a public parameterless constructor, and a
                            // failure here lands in the catch after placeholders for earlier items
                            // were already added. A type that does not implement
                            // IDatasourceConnection is skipped without notice.
                            if (Activator.CreateInstance(connectionInfo.StoredConnectionType) is IDatasourceConnection datasourceConnection)
                            {
                                // The placeholder starts disabled and is named "New X" when its
                                // type name is X.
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
