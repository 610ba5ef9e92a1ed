/*
 * Binds the advanced connection settings to the stored connection's metadata, each property
 * reading and writing one metadata entry by name. The boolean flags fall back to the defaults
 * given here when unset. The batch and crosstab numbers are read from GetDefaultCubeValueSettings
 * and written as single entries named after the CubeValueSettings members.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections.UI
{
    /// <summary>
    /// Sidebar of PaConnectionView: the connection's metadata settings, with the defaults that
    /// their readers use.
    /// </summary>
    public partial class PaConnectionAdvancedView : ComponentBase
    {
        [Parameter]
        public TM1StoredConnection Datasource { get; set; }

        public bool PACalcMode
        {
            // PACalcMode and the streaming parser default to on; proportional writeback defaults
            // to off.
            get => Datasource.GetMetadataProperty(TM1StoredConnection.PACalcMode, true);
            set => Datasource.SetMetadataProperty(TM1StoredConnection.PACalcMode, value);
        }

        public bool ProportionalWriteback
        {
            get => Datasource.GetMetadataProperty(TM1StoredConnection.ProportionalWriteback, false);
            set => Datasource.SetMetadataProperty(TM1StoredConnection.ProportionalWriteback, value);
        }

        public bool UseStreamingParser
        {
            // This key is a literal string, unlike the two flags above, which use constants of
            // TM1StoredConnection.
            get => Datasource.GetMetadataProperty("UseStreamingParser", true);
            set => Datasource.SetMetadataProperty("UseStreamingParser", value);
        }

        /// <summary>
        /// Every numeric getter calls GetDefaultCubeValueSettings anew, so the component caches
        /// nothing.
        /// </summary>
        private CubeValueSettings Defaults => Datasource.GetDefaultCubeValueSettings();

        public int CubeBatchSize
        {
            get => Defaults.CubeBatchSize;
            // The key comes from nameof, so renaming the CubeValueSettings member changes the
            // stored key, and entries saved under the old name are no longer written by this view.
            set => Datasource.SetMetadataProperty(nameof(CubeValueSettings.CubeBatchSize), value);
        }

        public int MaxDimensionsOnRows
        {
            get => Defaults.MaxDimensionsOnRows;
            set => Datasource.SetMetadataProperty(nameof(CubeValueSettings.MaxDimensionsOnRows), value);
        }

        public int MinBatchSize
        {
            get => Defaults.MinBatchSize;
            set => Datasource.SetMetadataProperty(nameof(CubeValueSettings.MinBatchSize), value);
        }

        public int BatchThreadCount
        {
            get => Defaults.BatchThreadCount;
            set => Datasource.SetMetadataProperty(nameof(CubeValueSettings.BatchThreadCount), value);
        }

        public int MaxCrosstabCells
        {
            get => Defaults.MaxCrosstabCells;
            set => Datasource.SetMetadataProperty(nameof(CubeValueSettings.MaxCrosstabCells), value);
        }

        public int CrossTabRowEfficiency
        {
            get => Defaults.CrossTabRowEfficiency;
            set => Datasource.SetMetadataProperty(nameof(CubeValueSettings.CrossTabRowEfficiency), value);
        }
    }
}
