/*
 * Fills Quick Reports in an Aspose workbook with values from TM1, and later strips their metadata
 * from the workbook. Execute walks every worksheet and asks the parser for that sheet's report
 * definitions. It checks each report against its TM1 server, runs the report's MDX as a cellset,
 * writes the values into the report's data range and destroys the cellset. Failures are logged per
 * sheet or per report, and the remaining reports still run. PostProcessing then removes the Quick
 * Report named ranges and the matching custom document properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Aspose.Cells;
using Aspose.Cells.Properties;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;
using ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Parsing;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.TM1.REST.Server;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Service
{
    /// <summary>
    /// The workbook, provider, parser, token and logger are fixed at construction and shared by
    /// Execute and PostProcessing. No other state is kept between calls.
    /// </summary>
    public class QuickReportService
    {
        private readonly Workbook _workbook;
        private readonly TM1ServiceProviderRw _tm1ServiceProvider;
        private readonly QuickReportParser _parser;
        private readonly CancellationToken _cancellationToken;
        private readonly ILogger _logger;

        public QuickReportService(Workbook workbook, TM1ServiceProviderRw tm1ServiceProvider, QuickReportParser parser,
            CancellationToken cancellationToken, ILogger logger)
        {
            _workbook = workbook;
            _tm1ServiceProvider = tm1ServiceProvider;
            _parser = parser;
            _cancellationToken = cancellationToken;
            _logger = logger;
        }

        public void Execute()
        {
            //Loop for each worksheet (some projects may have multiple reports using the same worksheet
            foreach (var worksheet in _workbook.Worksheets)
            {
                // Starts empty, so a sheet whose definitions fail to read is skipped by the loop
                // below instead of stopping the other sheets.
                var qrDefinitions = new List<QuickReportDefinition>();

                try
                {
                    _logger.LogDebug("Read Quick Report definitions in worksheet '" + worksheet.Name + ".");
                    // The sort key joins start row and start column into a decimal. For example, a
                    // report starting at row 10, column 2 gives 10.2 and comes before one at row
                    // 4, column 7, which gives 4.7.
                    qrDefinitions = _parser.GetQuickReportDefinitions(_workbook, worksheet.Name)
                        .OrderByDescending(qr => decimal.Parse($"{qr.DataRange.StartRow}.{qr.DataRange.StartColumn}", CultureInfo.InvariantCulture))
                        .ToList();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Reading Quick Report settings failed for sheet: " + worksheet.Name);
                }

                foreach (var qr in qrDefinitions)
                {
                    // This is outside the per-report try, so anything it throws leaves Execute
                    // instead of being logged as a single report failure.
                    CancellationTokenUtils.CheckCancel(_cancellationToken);
                    _logger.LogDebug($"Processing QuickReport {qr.Id} in {worksheet.Name} - {LogStats()}");

                    Cellset cellset = null;
                    ITM1ProviderRw restWrapper = null;
                    try
                    {
                        // The structure check needs no server, while the metadata check and the
                        // MDX build need the provider for qr.Server. Any failure jumps to the
                        // catch and skips only this report.
                        qr.CheckStructureValid();
                        restWrapper = _tm1ServiceProvider.GetTM1Provider(qr.Server);
                        qr.CheckMetadataIsValid(restWrapper);
                        _logger.LogDebug("ID: " + qr.Id);
                        _logger.LogDebug("Server: " + qr.Server);
                        _logger.LogDebug("Cube: " + qr.Cube);
                        _logger.LogDebug("Row elements location: " + qr.RowAxis?.Range?.GetAddress());
                        _logger.LogDebug("Column elements location: " + qr.ColumnAxis?.Range?.GetAddress());
                        _logger.LogDebug("Title elements location: " + qr.SlicerAxis?.Range?.GetAddress());
                        _logger.LogDebug("Data range location: " + qr.DataRange?.GetAddress());
                        var mdx = qr.GetMDXQuery(restWrapper);
                        _logger.LogDebug("MDXQuery: " + mdx);
                        cellset = restWrapper.GetCellset(qr.Cube, mdx, null);
                        _logger.LogDebug($"Cells: {cellset.Cells.Count}");
                        foreach (var axis in cellset.Axes)
                        {
                            _logger.LogDebug($"Axis - Cardinality: {axis.Cardinality} - Tuples: {axis.TupleCount}");
                        }

                        // With no cells returned, the data range keeps its existing content.
                        if (cellset.Cells.Count > 0)
                        {
                            _logger.LogDebug("Place Values");

                            // cellSetCounter indexes the flat cell list and advances only for
                            // valid positions. Invalid positions are left untouched and use up no
                            // cell: for valid, invalid, valid, the two valid positions take cells
                            // 0 and 1.
                            var cellSetCounter = 0;
                            foreach (var value in qr.DataRange.Values )
                            {
                                var rowAddress = value.CellAddressRow;
                                var colAddress = value.CellAddressCol;
                                if (!value.Invalid)
                                {
                                    var cell = cellset.Cells[cellSetCounter];
                                    // Empty TM1 cells are written as 0 rather than left blank.
                                    if (cell.Value == null)
                                    {
                                        worksheet.Cells[rowAddress, colAddress].PutValue(0);
                                    }
                                    else
                                    {
                                        worksheet.Cells[rowAddress, colAddress].PutValue(cell.Value);
                                    }

                                    cellSetCounter++;
                                }
                            }
                        }

                        // DestroyCellSet catches its own errors, so a failed release does not turn
                        // the report into a failure.
                        DestroyCellSet(restWrapper, cellset);

                        _logger.LogDebug($"Processing QuickReport Finish Row: {qr.DataRange.EndRow + 1}");
                    }
                    catch (Exception e)
                    {
                        // The cellset is released here only if the query had returned one, because
                        // an error before that leaves nothing to destroy.
                        if (restWrapper != null && cellset != null)
                        {
                            DestroyCellSet(restWrapper, cellset);
                        }

                        _logger.LogError(Utility.MakeErrorDetails(e));
                        _logger.LogError(e, "Processing Quick Report Finish (fail).");
                    }
                }
            }
        }

        public void PostProcessing()
        {
            RemoveQuickReportInfo();
        }

        private void RemoveQuickReportInfo()
        {
            // In Aspose a name with SheetIndex 0 is workbook-scoped, while a sheet-local name
            // carries its worksheet's Index plus 1. The per-sheet filter below relies on that.
            var globalQuickReportNamedRanges =
                _parser.GetAllQuickReportNamedRanges(_workbook).Where(n => n.SheetIndex.Equals(0)).ToList();

            foreach (var nr in globalQuickReportNamedRanges)
            {
                _workbook.Worksheets.Names.Remove(nr.Text);
            }

            //Document properties on worksheet-level
            foreach (var worksheet in _workbook.Worksheets)
            {
                // A worksheet with Index 0 matches names whose SheetIndex is 1.
                var localQuickReportNamedRanges = _parser.GetAllQuickReportNamedRanges(_workbook)
                    .Where(n => n.SheetIndex.Equals(worksheet.Index+1)).ToList();

                foreach (var nr in localQuickReportNamedRanges)
                {
                    _workbook.Worksheets.Names.Remove(nr.Text);
                }
                // Walks backwards so that RemoveAt does not shift entries that are still to be
                // checked.
                for (var i = worksheet.CustomProperties.Count - 1; i >= 0; i--)
                {
                    var propertyName = worksheet.CustomProperties[i].Name;
                    // Property names are matched against the parser's settings list without regard
                    // to case.
                    if (QuickReportParser.QuickReportDocumentSettings.Any(x => x.Equals(propertyName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        worksheet.CustomProperties.RemoveAt(i);
                    }
                }

            }

            //Document properties on workbook-level
            var booksToRemove = new List<DocumentProperty>();
            // Matching properties are collected first and removed afterwards, so the collection is
            // not changed while it is being enumerated.
            foreach (DocumentProperty prop in _workbook.CustomDocumentProperties)
            {
                if (QuickReportParser.QuickReportDocumentSettings.Any(x => x.Equals(prop.Name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    booksToRemove.Add(prop);
                }
            }

            booksToRemove.ForEach(prop =>
                _workbook.CustomDocumentProperties.Remove(prop.Name));

        }
        /// <summary>
        /// GC.GetTotalMemory(false) reports the managed heap size without forcing a collection. The
        /// n0 format prints the megabytes with group separators and no decimals.
        /// </summary>
        private string LogStats()
        {
            var totalMemory = AsposeUtils.ConvertBytesToMegabytes(GC.GetTotalMemory(false));
            return $"mem: {totalMemory:n0} MB.";
        }
        /// <summary>
        /// Release failures are only logged as warnings, so this helper never throws into the
        /// caller.
        /// </summary>
        private void DestroyCellSet(ITM1ProviderRw restWrapper, Cellset cellset)
        {
            try
            {
                restWrapper.DestroyCellSet(cellset);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to destroy cellset: '" + cellset?.Id + "'.");
            }
        }
    }
}
