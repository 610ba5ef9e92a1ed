/*
 * Blazor code-behind that exposes two advanced settings of an AdaptiveStoredConnection as bindable
 * properties, reading and writing them directly in the connection's metadata under the key names
 * that the connection defines.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Web.Common;
using Telerik.Blazor;
using ElneNia.SoltaRo.Plugin.Common;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Connections.UI
{
    public partial class WorkdayConnectionAdvancedView : ComponentBase
    {
        [Parameter]
        public AdaptiveStoredConnection Datasource { get; set; }

        public int TimeOutInSeconds
        {
            // When the key is unset, reads fall back to 600 seconds; writes go into the same
            // metadata entry that Connect reads.
            get => this.Datasource.GetMetadataProperty(AdaptiveStoredConnection.TimeOutInSeconds, 600);
            set => this.Datasource.SetMetadataProperty(AdaptiveStoredConnection.TimeOutInSeconds, value);
        }

        public bool AllowMultiThreadedSheetProcessing
        {
            get => this.Datasource.GetMetadataProperty(AdaptiveStoredConnection.AllowMultiThreadedSheetProcessing, false);
            set => this.Datasource.SetMetadataProperty(AdaptiveStoredConnection.AllowMultiThreadedSheetProcessing, value);
        }
    }
}
