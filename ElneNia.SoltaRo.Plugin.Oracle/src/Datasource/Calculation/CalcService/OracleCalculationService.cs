/*
 * Fills the Oracle-linked worksheets of an Aspose workbook with data fetched through the Oracle
 * API. Calculate runs in two passes. The first wraps every worksheet in an OracleSmartViewPov and
 * keeps those with a provider; for each it parses the layout against that provider's metadata
 * service, applies filter overrides read from worksheet custom properties, and adds its cell count
 * to DataPointsTotal. The second pass handles each worksheet that has a POV: it clears the POV,
 * builds and issues a query, turns the response into a matrix, removes metadata and writes the
 * matrix back. Progress is reported through the inherited DataPointsTotal and DataPointsProcessed
 * counters.
 */
using Aspose.Cells;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Oracle.Plugin;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API;
using ElneNia.SoltaRo.Plugin.Oracle.Services.ReportParser;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Oracle.Datasource.Calculation.CalcService
{
    public class OracleCalculationService : BaseCalculationService
    {
        /// <summary>
        /// Taken once from the service provider in the constructor and shared by every worksheet
        /// query in Calculate.
        /// </summary>
        private readonly IOracleAPI _oracleAPI;
        private readonly OracleServiceProvider _oracleServiceProvider;
        private readonly ILogger _logger;

        public OracleCalculationService(IEvaluatorService evaluatorService,
                                        OracleServiceProvider oracleServiceProvider,
                                        ILogger logger) : base(evaluatorService, 500)
        {
            _oracleServiceProvider = oracleServiceProvider;
            _oracleAPI = _oracleServiceProvider.GetOracleAPI();
            _logger = logger;
        }

        public override void RegisterCustomFormulas()
        {
            // no needed
        }

        public override async Task<IDatasourceCalculateResult> Calculate(Workbook workbook, IArchiveLogger reportLogger,
            CancellationToken cancellationToken)
        {
            var result = new DatasourceCalculateResult();
            // Starts empty so that error text from each failing worksheet can be appended with +=.
            result.AdditionalReportDetails = string.Empty;
            // Both counters are reset on each call, so a reused service starts its progress from
            // zero.
            DataPointsTotal = 0;
            DataPointsProcessed = 0;

            try
            {
                // Every worksheet is wrapped, but only those reporting a provider are kept; the
                // others are never read or changed.
                var oracleWorksheets = workbook.Worksheets.Select(x => new OracleSmartViewPov(x))
                    .Where(x => x.HasProvider)
                    .ToList();

                foreach (var smartViewPov in oracleWorksheets)
                {
                    var sheet = workbook.Worksheets[smartViewPov.WorksheetName];
                    // Exports the used range starting at A1; with data ending at row index 9 and
                    // column index 4, the array is 10 by 5.
                    var cells = sheet.Cells.ExportArray(0, 0, sheet.Cells.MaxDataRow + 1, sheet.Cells.MaxDataColumn + 1);
                    smartViewPov.ParsePov(cells, _oracleServiceProvider.GetOracleMetadataService(smartViewPov.Provider));

                    // Totals are summed for all POV worksheets before any query runs, so
                    // DataPointsTotal is complete before DataPointsProcessed starts to climb.
                    if (smartViewPov.HasPOV)
                    {
                        // Overrides are applied after ParsePov, so they act on the POV already
                        // parsed from the cells.
                        var filterOverrides = GetFilterOverrides(sheet);
                        smartViewPov.ApplyFilterOverrides(filterOverrides);
                        DataPointsTotal += smartViewPov.CellCount;
                        reportLogger?.LogItemDebug($"oracle_pov_{smartViewPov.WorksheetName}_spec.json", smartViewPov);
                    }
                }

                // Worksheets with a provider but no POV are dropped here and get no query.
                var povEnabledWorksheets = oracleWorksheets.Where(x => x.HasPOV).ToList();
                foreach (var oracleWorksheet in povEnabledWorksheets)
                {
                    // A failure inside this block is confined to the current worksheet, and the
                    // loop continues with the next one.
                    try
                    {
                        var worksheet = workbook.Worksheets[oracleWorksheet.WorksheetName];

                        // Clear the POV
                        oracleWorksheet.ClearPov(worksheet);

                        // Create Query
                        var dataQuery = oracleWorksheet.CreateDataQuery(
                            _oracleServiceProvider.GetOracleMetadataService(oracleWorksheet.Provider));
                        reportLogger?.LogItemDebug($"oracle_pov_{oracleWorksheet.WorksheetName}_query.json", dataQuery);

                        // Issue Query
                        var getDataResponse = await _oracleAPI.IssueDataQuery(
                            oracleWorksheet.Provider, oracleWorksheet.Cube, dataQuery);
                        reportLogger?.LogItemDebug($"oracle_pov_{oracleWorksheet.WorksheetName}_response.json", getDataResponse);

                        // The response is handed to the query before ToDataMatrix reads the matrix
                        // from that same query.
                        dataQuery.DistributeData(getDataResponse);
                        reportLogger?.LogItemDebug($"oracle_pov_{oracleWorksheet.WorksheetName}_distribute.txt",
                            $"Finished Oracle DistributeData on data in oracle_pov_{oracleWorksheet.WorksheetName}_response.json.");
                        var dataMatrix = dataQuery.ToDataMatrix();
                        reportLogger?.LogItemDebug($"oracle_pov_{oracleWorksheet.WorksheetName}_dataMatrix.txt",
                            $"Finished Oracle ToDataMatrix on data in oracle_pov_{oracleWorksheet.WorksheetName}_response.json.");

                        // Trim extra metadata columns
                        oracleWorksheet.RemoveOracleMetadata(worksheet);
                        reportLogger?.LogItemDebug($"oracle_pov_{oracleWorksheet.WorksheetName}_removeMetadata.txt",
                            $"Finished Oracle RemoveMetadata on data in oracle_pov_{oracleWorksheet.WorksheetName}_response.json.");

                         //Put data into worksheet
                        oracleWorksheet.DistributeData(worksheet, dataMatrix);
                        reportLogger?.LogItemDebug($"oracle_pov_{oracleWorksheet.WorksheetName}_distributeData.txt",
                            $"Finished Oracle DistributeData on data in oracle_pov_{oracleWorksheet.WorksheetName}_response.json.");
                    }
                    catch (Exception e)
                    {
                        reportLogger?.LogItemDebug($"oracle_pov_{oracleWorksheet.WorksheetName}_ERROR.txt",
                            $"{e.Message} -> Inner: {e.InnerException?.Message}");
                        // Errors are collected as text on the result rather than in Exceptions, so
                        // other worksheets still get their data; two newlines separate the
                        // entries.
                        result.AdditionalReportDetails += e.MakeErrorDetails() + Environment.NewLine + Environment.NewLine;
                    }

                    // Counted whether or not the worksheet succeeded, so the processed count
                    // reaches the total even after errors.
                    DataPointsProcessed += oracleWorksheet.CellCount;
                }
                // True whenever any worksheet had a provider, even if none had a POV or every
                // query failed.
                result.WorkbookModified = oracleWorksheets.Any();
            }
            catch(Exception e)
            {
                // Reached by failures outside the per-worksheet catch, such as parsing in the
                // first pass; processing stops and WorkbookModified keeps its default.
                result.Exceptions.Add(e);
            }

            return result;
        }

        /// <summary>
        /// Returns an empty result without reading or changing the workbook.
        /// </summary>
        public override DatasourceCalculateResult ProcessInput(Workbook workbook,
            IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            // Nothing to process here
            return new DatasourceCalculateResult();
        }

        // reads the manual filter overrides from the worksheet's custom properties
        private static Dictionary<string, string> GetFilterOverrides(Worksheet sheet)
        {
            // Keeps every custom property whose name starts with the case-sensitive prefix, keyed
            // by the name with the prefix removed, so RWORACLEFILTER_Entity becomes Entity. A
            // later property with the same key overwrites an earlier one, and a sheet with no
            // matching property yields an empty dictionary.
            var result = new Dictionary<string, string>();
            foreach (var cp in sheet.CustomProperties)
            {
                if (cp.Name.StartsWith("RWORACLEFILTER_"))
                {
                    var key = cp.Name.Replace("RWORACLEFILTER_", "");
                    var value = cp.Value;
                    result[key] = value;
                }
            }
            return result;
        }

    }
}
