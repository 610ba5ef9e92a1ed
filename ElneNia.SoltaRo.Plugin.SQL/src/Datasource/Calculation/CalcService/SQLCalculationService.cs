/*
 * Connects the SQL formulas to the workbook calculation cycle: it registers the read and write
 * formula types with the evaluator, runs the write formulas during input processing and logs each
 * one, and during calculation runs the read formulas, then refreshes pivot tables and pivot
 * charts. Order matters in Calculate: read formula results land in cells, a recalculation spreads
 * them, pivots refresh from those cells, and a second recalculation picks up the pivot output.
 * Pivot and chart failures are logged and the run continues. An exception that escapes a write
 * formula ends the input loop and is returned in the result.
 */
using Aspose.Cells;
using Aspose.Cells.Pivot;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.BusinessLayer.Utils;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Calculation.CalcService
{
    public class SQLCalculationService : BaseCalculationService
    {
        public SQLCalculationService(IEvaluatorService evaluatorService)
            : base(evaluatorService, 502)
        {
        }

        /// <summary>
        /// Registers both formula types so that the evaluator's Formulas collection can later hand
        /// out their instances to ProcessInput and Calculate.
        /// </summary>
        public override void RegisterCustomFormulas()
        {
            _evaluatorService.RegisterCustomFormula<RWSQLFormula>();
            _evaluatorService.RegisterCustomFormula<RWSQLUPDATEFormula>();

        }

        //process SQL inputs
        public override DatasourceCalculateResult ProcessInput(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            DatasourceCalculateResult result = new DatasourceCalculateResult();

            // Formulas already marked as errors are dropped here, so they are neither executed,
            // logged as tuples, nor counted in DataPointsTotal.
            List<RWSQLUPDATEFormula> formulas = _evaluatorService.Formulas.GetFormulas<RWSQLUPDATEFormula>()
                .Where(x => x.IsError == false).ToList();
            List<IInputTupleLog> tuples = new List<IInputTupleLog>();

            try
            {
                foreach (RWSQLUPDATEFormula formula in formulas)
                {
                    // Process catches its own SQL failures and marks the formula as an error, so a
                    // failed write still yields a tuple with Status "Error". Only an exception
                    // thrown out of Process or GetTupleLog leaves the loop early.
                    formula.Process(cancellationToken);

                    tuples.Add(formula.GetTupleLog());
                }

                // These counters are set only when the loop completes. After an exception they
                // keep their previous values, while the tuples gathered before the failure are
                // still returned below.
                DataPointsTotal = formulas.Count;
                DataPointsProcessed = formulas.Count;
            }
            catch (Exception e)
            {
                result.Exceptions.Add(e);
            }

            result.InputTuples = tuples;

            return result;
        }

        public override Task<IDatasourceCalculateResult> Calculate(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            DatasourceCalculateResult calculateResult = new DatasourceCalculateResult();

            List<RWSQLFormula> resultFormulaList = _evaluatorService.Formulas.GetFormulas<RWSQLFormula>();

            // When there are read formulas, both recalculations run whether or not any pivot
            // exists.
            if (resultFormulaList.Count > 0)
            {
                resultFormulaList.ForEach(x => x.Process());
                RecalculateFormulas(workbook);
                ProcessPivotTables(workbook, reportLogger);
                RecalculateFormulas(workbook);
            }
            else if (ProcessPivotTables(workbook, reportLogger))
            {
                RecalculateFormulas(workbook);
            }

            // Only read formulas set this flag. A run that just refreshes pivots leaves it false
            // even though the workbook was recalculated.
            calculateResult.WorkbookModified = resultFormulaList.Any();

            return Task.FromResult<IDatasourceCalculateResult>(calculateResult);
        }

        /// <summary>
        /// Returns true as soon as any pivot table exists or any chart has a pivot source, even if
        /// the refresh then failed.
        /// </summary>
        private bool ProcessPivotTables(Workbook workbook, ILogger reportLogger)
        {
            bool modified = false;

            foreach (Worksheet sheet in workbook.Worksheets)
            {
                foreach (PivotTable pivot in sheet.PivotTables)
                {
                    try
                    {
                        // This is set before the refresh, so a pivot that throws still counts as
                        // modified and still triggers recalculation.
                        modified = true;
                        pivot.RefreshData();
                        pivot.CalculateData();
                    }
                    catch (Exception e)
                    {
                        reportLogger.LogError(e, $"Failed to refresh pivot table '{pivot.Name}' on worksheet '{sheet.Name}'");

                        //try to clear the pivot table instead
                        try
                        {
                            // Clearing replaces the pivot's stale data. If this also throws, the
                            // error is logged and the loop moves on to the next pivot.
                            pivot.ClearData();
                        }
                        catch (Exception e2)
                        {
                            reportLogger.LogError(e2, $"Failed to clear  pivot table '{pivot.Name}' on worksheet '{sheet.Name}'");
                        }
                    }
                }

                foreach (Aspose.Cells.Charts.Chart chart in sheet.Charts)
                {
                    try
                    {
                        // Charts with no pivot source are skipped and do not affect the returned
                        // flag.
                        if (!string.IsNullOrEmpty(chart.PivotSource))
                        {
                            modified = true;
                            chart.RefreshPivotData();
                        }

                        //treat non pivot charts (static) as a noop
                    }
                    catch (Exception e)
                    {
                        reportLogger.LogError(e, $"Failed to refresh pivot chart '{chart.Name}' on worksheet '{sheet.Name}'");
                    }
                }

            }

            return modified;
        }
    }
}
