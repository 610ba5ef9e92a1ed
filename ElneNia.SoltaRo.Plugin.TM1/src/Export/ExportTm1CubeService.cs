/*
 * Writes the rows of a DataTable into a TM1 cube, one cell per row. The server, cube and measure
 * column come from the property bag, and the server's provider comes from TM1ServiceProviderRw.
 * The cube's dimension list drives how each row becomes a Tm1Tuple: every dimension is resolved
 * through a "DIM.<dimension>" property, either to that row's column value or to a literal element.
 * The measure column's value is written with UpdateCubeValue only when the tuple is ready. Any
 * exception is logged and ends the export, so the rows after the failing one are not written.
 */
using System;
using System.Data;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery;

namespace ElneNia.SoltaRo.Plugin.TM1.Export {
    public class ExportTm1CubeService : IExportProvider {
        /// <summary>
        /// Export identifier that TM1ServiceProviderRw.CreateExportProvider matches to create this
        /// service.
        /// </summary>
        public static string ExportId = "export_tm1_cube";

        private readonly TM1ServiceProviderRw _tm1ServiceProvider;
        private readonly ILogger _logger;

        public ExportTm1CubeService(TM1ServiceProviderRw tm1ServiceProvider, ILogger logger) {
            _tm1ServiceProvider = tm1ServiceProvider;
            _logger = logger;
        }

        public void Export(PropertyStorageBag propertyStorage, DataTable data) {
            try {
                var serverName = propertyStorage.GetProperty("ServerName", "");
                var cubeName = propertyStorage.GetProperty("CubeName", "");
                var tm1Server = _tm1ServiceProvider.GetTM1Provider(serverName);
                // A null provider means the server failed to log on, now or on an earlier call,
                // since the provider remembers failures; nothing is written.
                if (tm1Server == null) {
                    _logger.LogError("Failed to get server " + serverName);
                    return;
                }

                var dims = tm1Server.GetCubeDimensionList(cubeName);
                var measure = propertyStorage.GetProperty("MeasureField", "");

                foreach (DataRow row in data.Rows) {
                    // Each row gets a new tuple, and each dimension adds its element in the cube's
                    // dimension order.
                    var query = new Tm1Tuple(cubeName, false);
                    foreach (var dim in dims) {
                        var fieldMapping = propertyStorage.GetProperty("DIM." + dim, "");
                        if (fieldMapping == null) {
                            _logger.LogError("Failed to find field mapping for " + dim);
                            continue;
                        }

                        var value = fieldMapping;
                        // A mapping that names a column of the table (the editor offers them all:
                        // Fields.*, Form.*, Data.*) takes that column's value in this row. Any other
                        // mapping is used as a literal element for every row.
                        if (data.Columns.Contains(fieldMapping)) {
                            var colIndex = data.Columns.IndexOf(fieldMapping);
                            value = row[colIndex].ToString();
                        }

                        query.AddItem(tm1Server, dims, value);
                    }

                    if (query.IsReady) {
                        var colIndex = data.Columns.IndexOf(measure);
                        var value = row[colIndex].ToString();

                        if (query.TupleIsString) {
                            value = value ?? "";
                        }
                        else {
                            var proportionalWriteback = propertyStorage.GetProperty("ProportionalWriteback", "false") == "true";
                            // For numeric cells, if ProportionalWriteback is exactly "true" and
                            // the tuple touches a consolidation, the value gets a "P" prefix: for
                            // example, "250" is sent as "P250". Otherwise the value is sent
                            // unchanged.
                            value = value == null ? "0" : ((proportionalWriteback && query.TupleHasConsolidations ? "P" : "") + value);
                        }

                        tm1Server.UpdateCubeValue(cubeName, query, value, _logger);
                    }
                }
            }
            catch (Exception e) {
                _logger.LogError(e, "Error exporting data to TM1");
            }
        }
    }
}
