/*
 * Builds and caches a listing of a report workbook's sheets, named ranges, charts and pictures.
 * GetWorksheetMetadata returns an empty item for files that are not of Report type. Otherwise it
 * looks up the report id in a per-instance dictionary, and on a miss it gets the provider from the
 * source report service, loads the report stream, opens it with Aspose.Cells and stores the
 * result. WorkbookVariableItem gathers workbook-scoped names and one WorksheetVariableItem per
 * sheet that is not very hidden, and each sheet item gathers the names that belong to its sheet.
 * ClearCache empties the dictionary so the next call reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Cells;
using Aspose.Cells.Charts;
using Aspose.Cells.Drawing;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders.Discovery
{
    public class ReportParametersDiscoveryService : IReportParametersDiscoveryService
    {
        private readonly ISourceReportService _sourceReportService;
        private readonly IPluginServiceProviderHostRw _pluginServiceProviderHost;

        private readonly ILogger _logger;

        /// <summary>
        /// Keyed by report id, not name; entries stay until ClearCache and are shared by all
        /// callers of this instance, so every access locks the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, WorkbookVariableItem> _worksheetMetadataCache = new();

        public ReportParametersDiscoveryService(ISourceReportService sourceReportService,
            IUserScopedPluginServiceProviderHostRw pluginServiceProviderHost,
            ILogger<IReportParametersDiscoveryService> logger = null)
        {
            _sourceReportService = sourceReportService;
            _pluginServiceProviderHost = pluginServiceProviderHost;
            _logger = LogUtils.GetLoggerOrDefault<IReportParametersDiscoveryService>(logger);
            _logger?.LogConstruction(this);
        }

        public async Task<WorkbookVariableItem> GetWorksheetMetadata(ReportModel reportModel)
        {
            _logger?.LogCall(this, new Dictionary<string, string>
            {
                { "id", reportModel.Id },
                { "name", reportModel.Name }
            });
            
            // Non-report files get an item carrying only the name, with empty lists, and are never
            // cached.
            if (reportModel.File.Type != ReportSourceFileType.Report) return new WorkbookVariableItem(reportModel.Name);
            // Concurrent calls for the same id can each load the workbook; the last write wins.
            WorkbookVariableItem cached;
            // Only the lookup and the store are locked; the load runs outside the lock, so one
            // slow load does not block lookups for other reports.
            lock (_worksheetMetadataCache)
            {
                _worksheetMetadataCache.TryGetValue(reportModel.Id, out cached);
            }
            if (cached == null)
            {
                // Disposed at the end of this block, after the workbook has been built from the
                // stream.
                using var streamFactory = new StreamFactory();

                // Throws when the provider instance is missing or disabled; the exception
                // propagates and nothing is cached.
                var provider = _sourceReportService.GetReportProvider(reportModel.File.ProviderInstanceId,
                    this._pluginServiceProviderHost);
                
                var reportStream = await provider.LoadReport(streamFactory,
                    reportModel.File);
                
                var wb = AsposeUtils.LoadWorkbook(reportStream.Stream);
                cached = new WorkbookVariableItem(reportModel.Name, wb);
                lock (_worksheetMetadataCache)
                {
                    _worksheetMetadataCache[reportModel.Id] = cached;
                }
            }
            return cached;
        }

        public void ClearCache()
        {
            _logger?.LogCall(this);
            
            lock (_worksheetMetadataCache)
            {
                _worksheetMetadataCache.Clear();
            }
        }
    }

    public class WorkbookVariableItem
    {
        public string ReportName { get; }
        public List<WorksheetVariableItem> Worksheets { get; }
        public List<string> NamedRanges { get; }

        public WorkbookVariableItem(string name)
        {
            ReportName = name;
            Worksheets = new List<WorksheetVariableItem>();
            NamedRanges = new List<string>();
        }

        public WorkbookVariableItem(string name, Workbook workbook)
        {
            ReportName = name;
            // Very hidden sheets are left out, while ordinary hidden sheets are still listed.
            Worksheets = workbook.Worksheets.Where(x => x.VisibilityType != VisibilityType.VeryHidden)
                .Select(x => new WorksheetVariableItem(x))
                .ToList();
            // Only visible workbook-scoped names (SheetIndex 0) are listed here; sheet-scoped
            // names go to each WorksheetVariableItem.
            NamedRanges = workbook.Worksheets.Names.Where(x => x.SheetIndex == 0 && x.IsVisible).Select(x => x.Text).ToList();
        }

        /// <summary>
        /// Returns null both when the file does not exist and when Aspose fails to open it, since
        /// the exception is swallowed, so callers cannot tell the two cases apart.
        /// </summary>
        public static WorkbookVariableItem CreateInstance(string reportName, string reportSourceFileName)
        {
            // Load worksheets into memory
            if (!File.Exists(reportSourceFileName))
            {
                return null;
            }

            try
            {
                var wbMetadata = new Workbook(reportSourceFileName);
                return new WorkbookVariableItem(reportName, wbMetadata);
            }
            catch (Exception)
            {
            }

            return null;
        }
    }

    public class WorksheetVariableItem
    {
        public string SheetName { get; }
        public List<string> NamedRanges { get; }
        /// <summary>
        /// Built anew on each read with charts first, then pictures; changing the returned list
        /// does not change Charts or Pictures.
        /// </summary>
        public List<string> ChartPictures => Charts.Concat(Pictures).ToList();
        public List<string> Charts { get; }
        public List<string> Pictures { get; }

        public WorksheetVariableItem(Worksheet worksheet)
        {
            // In the filter below, sheet-scoped names store the sheet index plus one, so a name
            // with SheetIndex 3 belongs to the sheet whose Index is 2.
            this.SheetName = worksheet.Name;

            // Named Ranges assigned to sheet
            NamedRanges = worksheet.Workbook.Worksheets.Names
                .Where(x => x.SheetIndex - 1 == worksheet.Index && x.IsVisible)
                .Select(x => x.Text).ToList();

            // Array Formula Named Ranges
            var projectedRangeNames = worksheet.Workbook.Worksheets.Names.Where(x => x.SheetIndex == 0 && x.IsVisible).ToList();
            // A workbook-scoped name counts for this sheet only if its range resolves here; a name
            // already listed is skipped so it is not added twice.
            foreach (var rangeName in projectedRangeNames)
            {
                try
                {
                    // Named Range / Name is defined already
                    if (this.NamedRanges.Contains(rangeName.Text)) continue;

                    // A throw here lands in the empty catch below and drops only this one name
                    // before moving on to the next.
                    Aspose.Cells.Range range = rangeName.GetRange(); // Might throw an error here if #refs

                    // This should be a Named range as the range name has no SheetIndex, so we need to figure out which sheet it belongs to...
                
                    if (range == null) continue;
                    // Compared by sheet name, so a range on another sheet is left for that sheet's
                    // item.
                    if (range.Worksheet.Name != worksheet.Name) continue;

                    // Add missing range to the output list
                    NamedRanges.Add(rangeName.Text);
                }
                catch
                {
                }
            }

            Charts = worksheet.Charts.Select(x => x.Name).ToList();
            Pictures = worksheet.Pictures.Select(x => x.Name).ToList();
        }
    }
}
