using ElneNia.SoltaRo.BusinessLayer.Utils;
using Aspose.Cells;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.Execution.Calculation;
using ElneNia.SoltaRo.BusinessLayer.Execution.Calculation.Model;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using System.Diagnostics;
using System.Threading;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Calculation
{

    /// <summary>
    /// This is a wrapper over IDatasourceCalculationService list. This allows us to use multiple
    /// IDatasourceCalculationService's in the same Begin-End block for Calculates. In other words,
    /// it calculates all of the different datasources (excel documents) in one pass. In order for
    /// this to work, the formula caches in each IDatasourceCalculationService must map directly to
    /// the same defined name in Excel, and the Evaluator Service which IDatasourceCalculationServices use
    /// must be the same. 
    /// </summary>
    public class ReportCalculationService : IReportCalculateService
    {
        private IPluginServiceProviderHostRw? _pluginServiceProviderHost;
        
        /// <summary>
        /// Note: if you are going to add a new datasource service, add it in GetCalculationServices. It considers
        /// a variety of parameters. Once it's added here, you can add specific datasources to jobs by updating
        /// the json manually.
        ///
        /// Also set the OnRecalculateRequested event function if your datasourceCalcService needs it.
        ///
        /// The reason you need to do this is because the cell evaluator service needs to run RecalcFormula
        /// after the pointer is moved. We don't do this automatically because the the datasource services
        /// can call RecalcFormula before calling GetCells (which is slow for some datasource types).
        /// </summary>
        private List<IDatasourceCalculationService> _datasourceCalculationServices;


        private IEvaluatorService? _evaluatorService;

        /// <summary>
        /// The evaluator shared by the data sources; its formula cache tells which cells hold their
        /// formulas.
        /// </summary>
        public IEvaluatorService EvaluatorService => _evaluatorService;

        /// <summary>
        /// With no job there is no metadata, and AutoRemoveSharedFormulas is forced on.
        /// </summary>
        public static async Task<ReportCalculationService> Create(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            return await Create(null, pluginServiceProviderHost);
        }

        public static async Task<ReportCalculationService> Create(RuntimeJobV5 job, IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            var reportCalculationService = new ReportCalculationService();

            await reportCalculationService.Initialize(job, pluginServiceProviderHost);

            return reportCalculationService;
        }

        private async Task Initialize(RuntimeJobV5? job, IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            _pluginServiceProviderHost = pluginServiceProviderHost;
            _evaluatorService = new EvaluatorService(this._pluginServiceProviderHost);
            if(job != null) 
            {
                _evaluatorService.EnabledTrackingSheetFlag = job.EnabledTrackingSheetFlag;
                _evaluatorService.AutoRemoveSharedFormulas = job.AutoRemoveSharedFormulas;
            }
            
            // Handle Mocked jump processing flags. Mocked jump calls always
            // have AutoRemoveSharedFormulas enabled.
            if (job == null)
            {
                _evaluatorService.AutoRemoveSharedFormulas = true;
            }

            
            // Every data source service shares this one evaluator, so formula caches and defined
            // names line up across services.
            var datasourceCalculationServices = await _pluginServiceProviderHost.GetCalculationServices(job?.JobMetadata, job?.ContactMetadata, _evaluatorService);
            this._datasourceCalculationServices = datasourceCalculationServices;
            _evaluatorService.SetCalcService(_datasourceCalculationServices);

            foreach (var datasourceCalcService in _datasourceCalculationServices)
            {
                datasourceCalcService.RegisterCustomFormulas();

             
                // A service can ask for a recalc after it moves the pointer. It gets the shared
                // evaluator pass and the shared-formula check. The ignoreErrors flag is not used
                // here.
                datasourceCalcService.OnRecalculateRequested += (Workbook workbook, bool ignoreErrors) =>
                {
                    RecalcFormulas(workbook);
                };
            }
        }

        /// <summary>
        /// Get the progress report for the last requested task. This should only be called after the request has completed. 
        /// </summary>
        /// <returns></returns>
        public ProgressReport GetProgressReport()
        {
            (int total, int done) = _evaluatorService.Formulas.GetFormulaCount();

            // Adds each service's data points to the formula counts. For example, 40 of 50
            // formulas plus 10 of 50 points gives 50 of 100, which is 50%.
            int total2 = total;
            int done2 = done;

            foreach (var datasourceCalcService in _datasourceCalculationServices)
            {
                done2 += datasourceCalcService.DataPointsProcessed;
                total2 += datasourceCalcService.DataPointsTotal;
            }

            // Calculate percent complete. 
            int progress = 100;
            // When there is no work the percentage starts at 100, but actualProgress below is 0 when
            // total2 is 0.
            if (total2 > 0)
            {
                progress = Math.Min((int)((double)done2 / (double)total2 * 100), 100);
            }

            // A service can hold progress down with a non-negative StifleProgress. The lowest one
            // caps the result, so 90% computed with a stifle of 60 reports 60.
            var stiflePercents = _datasourceCalculationServices
                        .Where(x => x.StifleProgress >= 0)
                        .ToList();

            int minStifle = stiflePercents.Any() ? stiflePercents.Min(x => x.StifleProgress) : 100;

            int actualProgress = total2 == 0 ? 0 : Math.Min(minStifle, progress);

            return new ProgressReport(total2, done2, 0, actualProgress);
        }


        public CalculateResult ProcessInput(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {

            // Write-back mode stays set on the shared evaluator until Calculate resets it.
            _evaluatorService.WriteBackMode = true;
            _evaluatorService.SetLogger(reportLogger);

            Stopwatch totalElapsed = new Stopwatch();
            totalElapsed.Start();

            if (_evaluatorService.AutoRemoveSharedFormulas)
            {
                // Shared formulas are removed before the first recalc. Otherwise RecalcFormulas
                // throws if any are found.
                workbook.RemoveSharedFormulas(_evaluatorService.GetRegisteredFormulaNames());
            }

            // Formulas are evaluated before the services read input, and again afterwards so the
            // workbook shows what was written.
            RecalcFormulas(workbook);

            List<IDatasourceCalculateResult> datasourceCalcResults = new List<IDatasourceCalculateResult>();
            foreach (var datasourceCalculationService in _datasourceCalculationServices)
            {
                CancellationTokenUtils.CheckCancel(cancellationToken);

                var datasourceCalcResult = datasourceCalculationService.ProcessInput(workbook, reportLogger, cancellationToken);
                datasourceCalcResults.Add(datasourceCalcResult);
            }
            RecalcFormulas(workbook);

            totalElapsed.Stop();

            return new CalculateResult(_evaluatorService, totalElapsed.Elapsed, datasourceCalcResults);
        }

        public async Task<CalculateResult> Calculate(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {

            _evaluatorService.WriteBackMode = false;
            _evaluatorService.SetLogger(reportLogger);
            _evaluatorService.SetCancellationToken(cancellationToken);

            if (this._evaluatorService.EnabledTrackingSheetFlag)
            {
                // The sheet is added before any recalc and removed after Cleanup. An exception in
                // between leaves it in the workbook.
                workbook.Worksheets.Add("RW_TRACKING_SHEET_P01135809");
            }

            if (_evaluatorService.AutoRemoveSharedFormulas)
            {
                workbook.RemoveSharedFormulas(_evaluatorService.GetRegisteredFormulaNames());
            }

            reportLogger.LogDebug("Begin Calculation");

            Stopwatch totalElapsed = new Stopwatch();
            totalElapsed.Start();

            // Move formula services to the end of this list. We want those formulas to run last.
            var rwFormulaCalculationService = _datasourceCalculationServices.OfType<RWFormulaCalculationService>().First();
            var rwResizeCalculationService = _datasourceCalculationServices.OfType<RWResizeCalculationService>().First();

            var datasourceCalcServices = _datasourceCalculationServices
                .Except(new IDatasourceCalculationService[] { rwFormulaCalculationService, rwResizeCalculationService })
                .ToList();

            // Formula and resize services run last, in this order, after every other data source
            // has filled its cells.
            datasourceCalcServices.Add(rwFormulaCalculationService);
            datasourceCalcServices.Add(rwResizeCalculationService);


            // The first evaluation registers formula requests before any service runs.
            RecalcFormulas(workbook);

            List<IDatasourceCalculateResult> datasourceCalcResults = new List<IDatasourceCalculateResult>();
            foreach (var datasourceCalculationService in datasourceCalcServices)
            {
                CancellationTokenUtils.CheckCancel(cancellationToken);

                reportLogger.LogDebug("Begin Datasource Calculate " + datasourceCalculationService.GetType().Name);
                var datasourceCalcResult = await datasourceCalculationService.Calculate(workbook, reportLogger, cancellationToken);
                reportLogger.LogDebug("End Datasource Calculate " + datasourceCalculationService.GetType().Name);

                datasourceCalcResults.Add(datasourceCalcResult);

                if (datasourceCalcResult.WorkbookModified)
                {
                    // After the resize service runs no recalc follows, since it is the last
                    // service and Cleanup comes next.
                    if(datasourceCalculationService != rwResizeCalculationService)
                        RecalcFormulas(workbook);
                }
            }

            // Cleanup runs only on success. A cancellation or exception skips it, and also skips
            // removing the tracking sheet.
            _evaluatorService.Cleanup(workbook);

            // Remove tracking sheet at the end.
            if (this._evaluatorService.EnabledTrackingSheetFlag)
            {
                workbook.Worksheets.RemoveAt("RW_TRACKING_SHEET_P01135809");
            }

            totalElapsed.Stop();

            reportLogger.LogDebug($"End Calculation - {totalElapsed.Elapsed.TotalSeconds} seconds");

            return new CalculateResult(_evaluatorService, totalElapsed.Elapsed, datasourceCalcResults);
        }

        /// <summary>
        /// Recalc the formulas. This should be called when the process changes the workbooks. E.g. when report gets written.
        /// </summary>
        /// <param name="workbook"></param>
        private void RecalcFormulas(Workbook workbook)
        {
            _evaluatorService.RecalcFormulas(workbook);

            // The check runs after every recalc, so any pass can abort the whole calculation.
            if (_evaluatorService.WorkbookContainsSharedFormula)
            {
                throw new Exception("The workbook contains Shared Formulas which are incompatible with SoltaRo. Remove the @ prefix from all SoltaRo formulas and re-run the process (e.g. =@RWSUPPRESS()). Shared formulas found in the following locations: " + _evaluatorService.WorkbookSharedFormulaLocation);
            }
        }

    }



}
