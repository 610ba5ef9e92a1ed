using Aspose.Cells;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services.ActiveForms;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Parsing;
using ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Service;
using ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.Utils.Static.LinqExtensions.Net6;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService
{
    public class TM1CalculationService : BaseCalculationService
    {
        private readonly TM1ServiceProviderRw _tm1ServiceProvider;
        private int _formulasCacheCtr;

        internal bool ActiveFormsProcessed { get; set; }

        internal bool QuickReportsProcessed { get; set; }

        private Dictionary<string, InvalidElementException> _knownErrorsCache = new();

        public TM1CalculationService(TM1ServiceProviderRw tm1ServiceProvider, IEvaluatorService evaluatorService) : base(evaluatorService, 500)
        {
            _tm1ServiceProvider = tm1ServiceProvider;
        }

        public override void RegisterCustomFormulas()
        {
            //DBR Formulas
            _evaluatorService.RegisterCustomFormula<DBRAFormula>();
            _evaluatorService.RegisterCustomFormula<DBRFormula>();
            _evaluatorService.RegisterCustomFormula<DBSFormula>();

            _evaluatorService.RegisterCustomFormula<DFRSTFormula>();

            //Dimension Formulas
            _evaluatorService.RegisterCustomFormula<DIMIXFormula>();
            _evaluatorService.RegisterCustomFormula<DIMSIZFormula>();
            _evaluatorService.RegisterCustomFormula<DNEXTFormula>();
            _evaluatorService.RegisterCustomFormula<DNLEVFormula>();
            _evaluatorService.RegisterCustomFormula<DTYPEFormula>();

            //Element Formulas
            _evaluatorService.RegisterCustomFormula<ELCOMPFormula>();
            _evaluatorService.RegisterCustomFormula<ELCOMPNFormula>();
            _evaluatorService.RegisterCustomFormula<ELISCOMPFormula>();
            _evaluatorService.RegisterCustomFormula<ELISPARFormula>();
            _evaluatorService.RegisterCustomFormula<ELLEVFormula>();
            _evaluatorService.RegisterCustomFormula<ELPARFormula>();
            _evaluatorService.RegisterCustomFormula<ELPARNFormula>();
            _evaluatorService.RegisterCustomFormula<ELSLENFormula>();
            _evaluatorService.RegisterCustomFormula<ELWEIGHTFormula>();

            _evaluatorService.RegisterCustomFormula<ooQueryDataFormula>();
            _evaluatorService.RegisterCustomFormula<OOSUBNMCHANGEDFormula>();

            _evaluatorService.RegisterCustomFormula<SUBNMAndDIMNMFormula>();
            _evaluatorService.RegisterCustomFormula<SUBSIZEFormula>();

            //TABDIM related formulas
            _evaluatorService.RegisterCustomFormula<TABDIMFormula>();

            _evaluatorService.RegisterCustomFormula<TM1ELLISTFormula>();
            _evaluatorService.RegisterCustomFormula<TM1GLOBALSANDBOXFormula>();
            _evaluatorService.RegisterCustomFormula<TM1PRIMARYDBNAMEFormula>();

            //Quick Report Helper Formulas
            _evaluatorService.RegisterCustomFormula<TM1RPTELISCONSOLIDATEDFormula>();
            _evaluatorService.RegisterCustomFormula<TM1RPTELISEXPANDEDFormula>();
            _evaluatorService.RegisterCustomFormula<TM1RPTELLEVFormula>();
            _evaluatorService.RegisterCustomFormula<TM1RPTFILTERFormula>();
            _evaluatorService.RegisterCustomFormula<TM1RPTELISEXPANDEDFormula>();
            _evaluatorService.RegisterCustomFormula<TM1RPTROWFormula>();
            _evaluatorService.RegisterCustomFormula<TM1RPTTITLEFormula>();
            _evaluatorService.RegisterCustomFormula<TM1RPTVIEWFormula>();

            _evaluatorService.RegisterCustomFormula<TM1UserFormula>();
            _evaluatorService.RegisterCustomFormula<VIEWFormula>();

            //Unsupported formulas
            _evaluatorService.RegisterCustomFormula<TM1UNSUPPORTEDFormula>();
        }

        /// <summary>
        /// Processes all DBS formulas in the workbook and returns the input tuples they wrote
        /// </summary>
        /// <param name="workbook"></param>
        /// <param name="reportLogger"></param>
        /// <param name="cancellationToken"></param>
        public override DatasourceCalculateResult ProcessInput(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            DatasourceCalculateResult result = new DatasourceCalculateResult();

            var dbsFormulas = _evaluatorService.Formulas.GetFormulas<DBSFormula>();
            foreach (var dbs in dbsFormulas)
            {
                CancellationTokenUtils.CheckCancel(cancellationToken);

                dbs.Process();
            }

            result.InputTuples = dbsFormulas.Select(x => x.ToInputTupleLog()).ToList();

            return result;
        }

        /// <summary>
        /// Processes the TM1 formulas, Quick Reports and Active Forms of the workbook
        /// </summary>
        /// <param name="workbook"></param>
        /// <param name="reportLogger"></param>
        /// <param name="cancellationToken"></param>
        public override Task<IDatasourceCalculateResult> Calculate(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            DatasourceCalculateResult result = new DatasourceCalculateResult()
            {
                WorkbookModified = true
            };

            reportLogger.LogDebug("Begin TM1 Calculation " + workbook.FileName);

            ProcessFormulas(workbook, false, reportLogger, cancellationToken);
            ProcessQuickReports(workbook, reportLogger, cancellationToken);

            var tm1RptViewFormulas = _evaluatorService.Formulas.GetFormulas<TM1RPTVIEWFormula>().Where(x => x.IsSuccess).ToList();

            reportLogger.LogDebug($"Process {tm1RptViewFormulas.Count} Active Forms");
            if (tm1RptViewFormulas.Any())
            {
                //Process any Active Forms, then perform bulk get, and then fill
                ActiveFormService activeFormService = new ActiveFormService(_tm1ServiceProvider, cancellationToken, reportLogger);

                var tm1RptFilterFormulas = _evaluatorService.Formulas.GetFormulas<TM1RPTFILTERFormula>();
                var tm1RptRowFormulas = _evaluatorService.Formulas.GetFormulas<TM1RPTROWFormula>();
                var tm1RptELLVLFormulas = _evaluatorService.Formulas.GetFormulas<TM1RPTELLEVFormula>();
                var dbrFormulas = _evaluatorService.Formulas.GetFormulas<DBRFormula>();
                foreach (var view in tm1RptViewFormulas)
                {
                    var filterFormula = tm1RptFilterFormulas.FirstOrDefault(x => x.ViewID == view.ViewID && x.Location.SheetName == view.Location.SheetName);

                    var tm1RPTRowFormulas = tm1RptRowFormulas.Where(x => x.ViewID == view.ViewID && x.Location.SheetName == view.Location.SheetName).ToList();
                    var firstRowDefinition = tm1RPTRowFormulas.FirstOrDefault();

                    var rowNumber = firstRowDefinition != null
                        ? firstRowDefinition.Location.RowNumber
                        : -1;

                    var sheetDbrs = dbrFormulas.Where(x =>
                            x.Location.RowNumber == rowNumber &&
                            x.Location.SheetName == view.Location.SheetName &&
                            x.ViewID == view.ViewID).ToList();

                    var isElList = tm1RptELLVLFormulas.Where(x =>
                            x.Location.RowNumber == rowNumber &&
                            x.Location.SheetName == view.Location.SheetName)
                        .ToList().Any();

                    activeFormService.AddActiveForm(new ActiveForm(view, tm1RPTRowFormulas, filterFormula, sheetDbrs, isElList));
                }

                reportLogger.LogDebug("Execute Active Forms");
                activeFormService.Execute();

                ActiveFormsProcessed = true;

                //When a single tm1rptview formula is populating data in different cell ranges all the DBRs from the other ranges are added to the initial cells
                //If the first one refers to a sheet, they will all go to that sheet. Need to split them up per sheet
                var allViewFormulaDBRDefinitions = _evaluatorService.Formulas.GetFormulas<DBRFormula>().Where(dbr => dbr.IsInActiveForm && (dbr.Args?.Count > 0)).ToList();
                var distinctDbrCubeArguments = allViewFormulaDBRDefinitions.Select(dbr => dbr.Args[0]).Distinct();
                foreach (var distinctDbrCubeArgument in distinctDbrCubeArguments)
                {
                    var sheetsWithThisActiveFormId = tm1RptViewFormulas.Where(rptView => distinctDbrCubeArgument == $"{rptView.Server}:{rptView.Cube}:{rptView.ID}").Select(rptView => rptView.Location.SheetName).ToList();
                    allViewFormulaDBRDefinitions.Where(dbr => dbr.Args[0] == distinctDbrCubeArgument && !sheetsWithThisActiveFormId.Contains(dbr.Location.SheetName)).ToList()
                        .ForEach(dbr =>
                        {
                            dbr.ViewID = null; //use a null value here to essentially reset cells that are filled in from having been part of an active form id
                            dbr.IncludeInFormulaCount = true; //Re-enable the count of formulas because we will reprocess this formula
                            dbr.ReadyForBatchProcessing = true;
                            dbr.SetValue("#VALUE!"); //This is the value that the active form sets before retrying to fix cells populated 
                            dbr.Processed = false;
                        });
                }

                ProcessFormulas(workbook, true, reportLogger, cancellationToken);

                reportLogger.LogDebug("Post Processing");
                activeFormService.PostProcessing();

                dbrFormulas = _evaluatorService.Formulas.GetFormulas<DBRFormula>();

                //Now that we are done calculating remove the marker that we used
                tm1RptViewFormulas.Where(x => !x.HasData).ToList()
                .ForEach(view =>
                {
                    var rowNumber = tm1RptRowFormulas.FirstOrDefault(x => x.ViewID == view.ViewID && x.Location.SheetName == view.Location.SheetName)?.Location.RowNumber ?? -1;

                    var sheetDbrs = dbrFormulas.Where(x =>
                            x.Location.RowNumber == rowNumber &&
                            x.Location.SheetName == view.Location.SheetName &&
                            x.ViewID == view.ViewID).ToList();

                    sheetDbrs.ToList().ForEach(x => 
                    {
                        x.ClearWarnings();
                        x.SetValue(string.Empty);
                    });
                });
            }

            reportLogger.LogDebug("End TM1 Calculation");

            return Task.FromResult<IDatasourceCalculateResult>(result);
        }

        /// <summary>
        /// Performs all formula processing changes that would be associated with TM1 formulas
        /// For example DBR and DBRW formulas are processed in bulk
        /// When formulas are processed the spreadsheet is recalculated and any new formulas that are found 
        /// are processed. This continues until no more formulas are found.
        /// </summary>
        /// <param name="workbook"></param>
        private void ProcessFormulas(Workbook workbook, bool includeActiveFormFormulas, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            long iterationsWithoutFormulaChange = 1;
            while (iterationsWithoutFormulaChange > 0)
            {
                CancellationTokenUtils.CheckCancel(cancellationToken);

                RecalculateFormulas(workbook);

                if (!includeActiveFormFormulas && _evaluatorService.Formulas.GetFormulas<TM1RPTVIEWFormula>().Any())
                {
                    StifleProgress = 20;
                }
                else if (includeActiveFormFormulas)
                {
                    StifleProgress = 100; //No need to stifle anymore
                }

                iterationsWithoutFormulaChange = BulkProcessFormulas(includeActiveFormFormulas, reportLogger, cancellationToken);

                reportLogger.LogDebug($"  {iterationsWithoutFormulaChange} Formulas Processed");
            }

            RecalculateFormulas(workbook); //This forces the final values of any TM1 formulas to be put into the worksheet
        }

        private void ProcessQuickReports(Workbook workbook, ILogger reportLogger, CancellationToken cancellationToken)
        {
            QuickReportParser quickReportParser = new QuickReportParser(reportLogger);

            if (!quickReportParser.HasQuickReports(workbook))
            {
                reportLogger.LogDebug("No Quick Reports found!");
                return;
            }

            reportLogger.LogDebug("Begin processing Quick Reports.");

            QuickReportService quickReportService = new QuickReportService(workbook, _tm1ServiceProvider, quickReportParser, cancellationToken, reportLogger);

            reportLogger.LogDebug("Execute Quick Reports");

            quickReportService.Execute();

            QuickReportsProcessed = true;

            reportLogger.LogDebug("Post-processing Quick Reports");

            quickReportService.PostProcessing();

            reportLogger.LogDebug("Finished processing Quick Reports.");
        }

        /// <summary>
        /// Returns the number of formulas processed
        /// </summary>
        public int BulkProcessFormulas(bool includeActiveFormFormulas, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            var dbrFormulas = _evaluatorService.Formulas.GetFormulas<DBRFormula>().Where(x => x.ReadyForBatchProcessing).ToList();

            if (!includeActiveFormFormulas)
            {
                dbrFormulas = dbrFormulas.Where(x => !x.IsInActiveForm).ToList(); //Get TM1 dbrw formulas but not the ones created by active forms yet
            }

            if (dbrFormulas.Any())
            {
                _formulasCacheCtr++;

                if (reportLogger.IsEnabled(LogLevel.Debug))
                {
                    string dbrTuples;
                    try
                    {
                        dbrTuples = dbrFormulas.Select(x => x.Location.Address + " " + x.FormulaLog).ToDelimitedList(Environment.NewLine);
                    }
                    catch (Exception)
                    {
                        dbrTuples = $"Error writing DBR/DBRW formulas to log file. {dbrFormulas.Count} formulas found.";
                    }

                    reportLogger.LogItemDebug($"dbr_cache_pass_{_formulasCacheCtr}.txt", dbrTuples);
                }
            }

            foreach (var grp_server in dbrFormulas.GroupBy(x => x.Server))
            {
                var server = grp_server.Key;
                var formulasOnServer = grp_server.ToList();

                try
                {
                    var tm1Provider = _tm1ServiceProvider.GetTM1Provider(server);
                    if (tm1Provider == null)
                    {
                        throw new MissingServerException(server);
                    }

                    var isPAModeRequest = tm1Provider.StoredConnection.GetMetadataProperty(TM1StoredConnection.PACalcMode, true);
                    CubeValueSettings cubeValueSettings = tm1Provider.StoredConnection.GetDefaultCubeValueSettings();
                    cubeValueSettings.Load(_evaluatorService);

                    foreach (var grp_cube in formulasOnServer.GroupBy(x => x.Cube))
                    {
                        var cubeName = grp_cube.Key;

                        var formulasForCube = grp_cube.ToList();

                        var tm1Dimensions = new List<string>();

                        try
                        {
                            tm1Dimensions = tm1Provider.GetCubeDimensionList(cubeName);
                        }
                        catch (Exception exception)
                        {
                            formulasForCube.ForEach(x => x.SetError(exception));
                            continue;
                        }

                        formulasForCube.Where(f => f.Args.Count < tm1Dimensions.Count).ToList().ForEach(x => x.SetError(new TooFewParametersException(tm1Dimensions.Count)));
                        formulasForCube.Where(f => f.Args.Count > tm1Dimensions.Count).ToList().ForEach(x => x.SetError(new TooManyParametersException(tm1Dimensions.Count)));

                        var calcFormulas = formulasForCube.Where(f => f.Args.Count == tm1Dimensions.Count).ToList();
                        foreach (var formula in calcFormulas)
                        {
                            CancellationTokenUtils.CheckCancel(cancellationToken);

                            Tm1Tuple tm1Tuple = new Tm1Tuple(formula.Cube, isPAModeRequest);
                            for (var argIdx = 0; argIdx < tm1Dimensions.Count; argIdx++)
                            {
                                var element = formula.Args[argIdx];
                                var innerCache = $"{server}_{cubeName}_{argIdx}_{element}";

                                if (_knownErrorsCache.ContainsKey(innerCache))
                                {
                                    formula.SetError(_knownErrorsCache[innerCache]);
                                    break;
                                }

                                try
                                {
                                    tm1Tuple.AddItem(tm1Provider, tm1Dimensions, element);
                                }
                                catch (InvalidElementException iex)
                                {
                                    _knownErrorsCache[innerCache] = iex;

                                    formula.SetError(iex);
                                    break;
                                }
                                catch (Exception e)
                                {
                                    var invalidElementException = new InvalidElementException(tm1Dimensions[argIdx], element, e);
                                    _knownErrorsCache[innerCache] = invalidElementException;

                                    formula.SetError(invalidElementException);
                                    break;
                                }
                            }

                            if (tm1Tuple.IsReady && formula.IsSuccess)
                            {
                                formula.Tuple = tm1Tuple;
                            }
                            else if (formula.IsSuccess)
                            {
                                formula.SetError(new InvalidElementException("One or more referenced elements are invalid and a value could not be retrieved. Please review additional error messages for more detailed information."));
                            }
                        }

                        var formulasWithTuples = calcFormulas.Where(x => x.Tuple != null).ToList();
                        try
                        {
                            var tuples = formulasWithTuples.Select(x => x.Tuple).ToList();
                            var tupleDBRMap = formulasWithTuples.ToLookup(x => x.Tuple.QualifiedKey, x => x);

#if DEBUG
                            Stopwatch sw = Stopwatch.StartNew();
#endif

                            tm1Provider.GetMultipleCubeValues(cubeName, tuples, cubeValueSettings, reportLogger, processedTuples =>
                            {
                                try
                                {
                                    foreach (var tuple in processedTuples)
                                    {
                                        foreach (var dbr in tupleDBRMap[tuple.QualifiedKey])
                                        {
                                            var tm1Error = dbr.Tuple.Result as Exception;
                                            if (tm1Error is not null)
                                            {
                                                dbr.SetError(tm1Error);
                                            }
                                            else
                                            {
                                                dbr.SetValue(dbr.Tuple.Result);
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    //A lock exception can be thrown if the collection is modified mid-iteration
                                }
                            }, cancellationToken);

#if DEBUG
                            Debug.WriteLine($"{cubeName} {formulasForCube.Count} (got in {sw.ElapsedMilliseconds}ms)");
#endif
                        }
                        catch (Exception broadException)
                        {
                            //No need for processed refield if the whole thing fails
                            formulasWithTuples.ForEach(x => x.SetError(broadException));
                        }
                    }
                }
                catch (Exception broadException)
                {
                    formulasOnServer.Where(f => !f.IsError).ToList().ForEach(x => x.SetError(broadException));
#if DEBUG
                    Debug.WriteLine(broadException);
#endif
                }
            }

            //Mark these formulas as processed so they are not picked up again in the next loop
            dbrFormulas.ForEach(x => x.ReadyForBatchProcessing = false);

            return dbrFormulas.Count;
        }
    }
}
