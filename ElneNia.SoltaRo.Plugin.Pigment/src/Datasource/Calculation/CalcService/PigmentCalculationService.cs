/*
 * Fills workbook sheets from the planning service and later sends edited values back. Calculate
 * checks for the add-in marker, parses the report spec, then for each connected sheet loads and
 * parses a PigmentQuery and hands it to Distribute. Distribute writes a header row and one row per
 * line, and stores each value cell's tuple as JSON in a sheet custom property. ProcessInput reads
 * those properties through the target cells of the PIGMENTINPUT formulas and saves each entered
 * value through IPigmentDataProvider. The property name built from row and column is the only link
 * between the two passes.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Data;
using ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Pigment.Datasource.Calculation.CalcService
{
    /// <summary>
    /// Refreshes the sheets that Pigment's add-in linked to a view: each sheet's query is loaded
    /// and its lines are written from the connection's top-left cell, one row per line (the
    /// members of each pivot, then the value). Each value cell's tuple is kept as a sheet property
    /// PIGMENTINPUT_&lt;row&gt;_&lt;column&gt;, which PIGMENTINPUT formulas pointing at the cell
    /// write back through.
    /// </summary>
    public class PigmentCalculationService : BaseCalculationService
    {
        /// <summary>
        /// The full property name is this prefix plus the zero-based row and column of the value
        /// cell; a value in C5 is keyed PIGMENTINPUT_4_2.
        /// </summary>
        public const string InputPropertyPrefix = "PIGMENTINPUT_";

        private readonly IPigmentDataProvider _dataProvider;
        private readonly ILogger _logger;

        public PigmentCalculationService(IEvaluatorService evaluatorService,
            IPigmentDataProvider dataProvider,
            ILogger logger) : base(evaluatorService, 500)
        {
            _dataProvider = dataProvider;
            _logger = logger;
        }

        public override void RegisterCustomFormulas()
        {
            _evaluatorService.RegisterCustomFormula<PIGMENTINPUTFormula>();
        }

        /// <summary>
        /// A workbook counts as a report when any of its web extensions carries a property named
        /// latestPagesSelection.
        /// </summary>
        private static bool IsPigmentReport(Workbook workbook) =>
            workbook.Worksheets.WebExtensions.Any(x => x.Properties.Any(p => p.Name == "latestPagesSelection"));

        public override Task<IDatasourceCalculateResult> Calculate(Workbook workbook, IArchiveLogger reportLogger,
            CancellationToken cancellationToken)
        {
            var result = new DatasourceCalculateResult();
            // WorkbookModified doubles as the report test: a workbook without the marker returns
            // at once, unchanged and with no exceptions.
            result.WorkbookModified = IsPigmentReport(workbook);
            if (!result.WorkbookModified)
                return Task.FromResult((IDatasourceCalculateResult)result);

            try
            {
                var report = PigmentReportParser.ParseReportSpec(workbook);
                reportLogger?.LogItemDebug("pigment_report", report);
                var logList = new List<PigmentTupleLogEntry>();
                // Sheets whose spec has no connection are skipped, because Distribute needs the
                // connection's top-left cell and application id.
                var sheets = report.PigmentSheets.Where(x => x.ReportSpec.Connection != null).ToList();
                // Both counters restart at zero on each run and grow together by each sheet's line
                // count.
                DataPointsTotal = 0;
                DataPointsProcessed = 0;
                foreach (var sheet in sheets)
                {
                    cancellationToken.CheckCancel();
                    // A failure on one sheet is wrapped with its sheet and view names and
                    // collected, and the remaining sheets are still refreshed. Only errors outside
                    // this loop, such as one from parsing the spec, end the run early.
                    try
                    {
                        var query = new PigmentQuery(_dataProvider, sheet.ReportSpec) { Name = sheet.Worksheet.Name };
                        // The query is passed to its own LoadData, and the result must be parsed
                        // before Distribute reads projections and pivot columns from it.
                        query.DataResult = query.LoadData(query, cancellationToken);
                        query.DataResult.Parse();
                        logList.AddRange(Distribute(sheet.Worksheet, query));
                        DataPointsTotal += query.CellCount;
                        DataPointsProcessed += query.CellCount;
                    }
                    catch (Exception ex)
                    {
                        result.Exceptions.Add(new Exception($"Failed to refresh data on Sheet '{sheet.Worksheet.Name}', View '{sheet.ReportSpec.ViewId}'", ex));
                    }
                }
                // The tuple log goes into the result's extra details only when at least one line
                // was written.
                if (logList.Any())
                    result.AdditionalReportDetails = PigmentTupleLogEntry.PrintReport(logList);
            }
            catch (Exception e)
            {
                result.Exceptions.Add(e);
            }
            return Task.FromResult((IDatasourceCalculateResult)result);
        }

        /// <summary>
        /// Writes the first projection's lines below a header row of the pivots' dimensions and
        /// the metric, and records each value cell's tuple.
        /// </summary>
        private static List<PigmentTupleLogEntry> Distribute(Worksheet worksheet, PigmentQuery query)
        {
            var data = query.DataResult;
            var spec = query.ReportSpec;
            // Only the first projection is written. An empty Projections list makes First throw,
            // and Calculate records that against the sheet.
            var projection = data.Projections.First();
            var pivots = projection.PivotReferences.Select(x => data.GetPivotColumn(x.Index)).ToList();
            // With no top-left address the block starts at A1. For 'C3', top and left are both 2
            // (zero-based), so the header sits in C3 and the first line in C4.
            CellsHelper.CellNameToIndex(spec.Connection.topLeftCellAddress ?? "A1", out var top, out var left);

            for (var i = 0; i < pivots.Count; i++)
                worksheet.Cells[top, left + i].PutValue(pivots[i].GetDimensionIdOrScenario());
            // The value column comes right after the pivot columns. With two pivots starting at
            // column C, members fill C and D and the values go to E.
            worksheet.Cells[top, left + pivots.Count].PutValue(spec.MetricId);

            var log = new List<PigmentTupleLogEntry>();
            var row = top + 1;
            foreach (var line in projection.Lines)
            {
                // The tuple maps each pivot's dimension id or scenario to this line's member,
                // where line.Pivots[i] is the element index within pivot i. A repeated dimension
                // id keeps the last member.
                var tuple = new Dictionary<string, string>();
                for (var i = 0; i < pivots.Count; i++)
                {
                    var member = pivots[i].GetElementByIndex(line.Pivots[i]);
                    tuple[pivots[i].GetDimensionIdOrScenario()] = member;
                    worksheet.Cells[row, left + i].PutValue(member);
                }
                var value = line.Values.FirstOrDefault();
                var cell = worksheet.Cells[row, left + pivots.Count];
                // A missing first value, or one of type Empty, writes an empty string and is
                // logged as a miss. The cell still gets its tuple property, so input can be
                // written to it.
                var hit = value != null && value.Type != "Empty";
                if (hit) cell.PutValue(value.decimalValue); else cell.PutValue(string.Empty);
                // The JSON carries the application, view, metric and tuple: everything
                // ProcessInput needs to save a value without loading the view again.
                worksheet.CustomProperties.Add($"{InputPropertyPrefix}{cell.Row}_{cell.Column}", JsonConvert.SerializeObject(new PigmentInputTuple
                {
                    ApplicationId = spec.Connection.applicationId, ViewId = spec.ViewId, MetricId = spec.MetricId, Tuple = tuple
                }));
                log.Add(new PigmentTupleLogEntry { Cell = cell, Tuple = tuple, Value = cell.Value, Hit = hit });
                row++;
            }
            // CellCount is the number of lines, one value cell each, and Calculate adds it to both
            // counters.
            query.CellCount = projection.Lines.Count;
            return log;
        }

        public override IDatasourceCalculateResult ProcessInput(Workbook workbook,
            IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            var result = new DatasourceCalculateResult();
            // Formulas already in error are left out entirely. Of the rest, only successful ones
            // are saved, but all of them are handed to the tuple table.
            var inputFormulas = _evaluatorService.Formulas.GetFormulas<PIGMENTINPUTFormula>().Where(x => !x.IsError).ToList();
            if (!inputFormulas.Any()) return result;

            var tupleTable = new PigmentInputTupleTable();
            try
            {
                foreach (var formula in inputFormulas.Where(x => x.IsSuccess))
                {
                    cancellationToken.CheckCancel();
                    try
                    {
                        // The property key is rebuilt from the formula's target row and column. A
                        // target outside every written block has no property, so that formula gets
                        // an error naming the sheet and position.
                        var property = formula.Location.Worksheet.CustomProperties[$"{InputPropertyPrefix}{formula.InputRow}_{formula.InputCol}"]
                            ?? throw new Exception($"PIGMENTINPUT formula does not point to a Pigment cell: Sheet '{formula.Location.SheetName}' Row {formula.InputRow} Col {formula.InputCol}");
                        var input = JsonConvert.DeserializeObject<PigmentInputTuple>(property.Value);
                        _dataProvider.SaveData(input, formula.InputValue, cancellationToken);
                        // After a save the formula cell shows an empty string. A failure sets the
                        // error on that formula only, and the loop goes on with the next one.
                        formula.SetValue(string.Empty);
                    }
                    catch (Exception ex)
                    {
                        formula.SetError(ex);
                    }
                }
                // Tuples are set only after all saves have been attempted. The counters count
                // every input formula that is not in error, whether or not its save succeeded.
                tupleTable.SetTuples(inputFormulas, _dataProvider);
                DataPointsTotal = inputFormulas.Count;
                DataPointsProcessed = inputFormulas.Count;
            }
            catch (Exception e)
            {
                result.Exceptions.Add(e);
            }
            // InputTuples is read even after a caught exception, so the result holds whatever the
            // table gathered.
            result.InputTuples = tupleTable.InputTuples.ToList();
            return result;
        }
    }
}
