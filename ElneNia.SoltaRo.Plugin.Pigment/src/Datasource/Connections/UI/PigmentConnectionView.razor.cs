/*
 * Code-behind for a Blazor administration pane for one stored Pigment connection. On
 * initialization it loads the connection whose id comes in through the ConnectionId parameter. It
 * then stores that connection in both the typed field and the base pane's field, and runs the base
 * initialization last.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections.UI;
using System.Threading.Tasks;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.Plugin.Pigment.Datasource.Connections.UI
{
    public partial class PigmentConnectionView : BaseDatasourceAdministrationPane
    {
        [Parameter]
        public string ConnectionId { get; set; }

        protected PigmentStoredConnection _datasource = null;

        protected override async Task OnInitializedAsync()
        {
            _datasource = base.DatasourceRepositoryService.GetConnectionById<PigmentStoredConnection>(ConnectionId);
            // This is assigned before the base initialization is awaited, so the base pane's code
            // runs with the loaded connection already set.
            _baseDatasourceConnection = _datasource;

            await base.OnInitializedAsync();
        }
    }
}
