/*
 * Connects the workbook's custom formulas to the Adaptive API during calculation.
 * RegisterCustomFormulas adds six formula types to the shared evaluator, and both other methods
 * read their formulas back from the evaluator's collection by type. Calculate processes export
 * formulas and then extract formulas against the API, giving every extract formula the tier and
 * option formulas. ProcessInput builds upload rows from input formulas using per-worksheet tuple
 * maps, uploads them in groups, and maps the API's messages back onto individual cells as errors.
 * It then processes modeled inputs and records the resulting input tuples on the result.
 */
using Aspose.Cells;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Data;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.CalcService
{
    public class AdaptiveCalculationFormulasService : BaseCalculationService
    {
        private readonly AdaptiveMetadata _metadata;

        private readonly IAdaptiveAPI _adaptiveApi;

        /// <summary>
        /// Passes the evaluator and the value 501 to the base; the metadata and API client are kept
        /// for the formula processing methods below.
        /// </summary>
        public AdaptiveCalculationFormulasService(
            IEvaluatorService evaluatorService,
            AdaptiveMetadata metadata,
            IAdaptiveAPI adaptiveApi) : base(evaluatorService, 501)
        {
            _metadata = metadata;
            _adaptiveApi = adaptiveApi;
        }

        /// <summary>
        /// Registers all six formula types that Calculate and ProcessInput later fetch from the
        /// evaluator.
        /// </summary>
        public override void RegisterCustomFormulas()
        {
            _evaluatorService.RegisterCustomFormula<AIINPUTFormula>();

            _evaluatorService.RegisterCustomFormula<AIMODELEDINPUTFormula>();

            _evaluatorService.RegisterCustomFormula<AIMODELEDEXPORTFormula>();

            _evaluatorService.RegisterCustomFormula<AIEXTRACTFormula>();

            _evaluatorService.RegisterCustomFormula<AITIERFormula>();

            _evaluatorService.RegisterCustomFormula<AIOPTIONFormula>();
        }

        /// <summary>
        /// Tier and option formulas are not processed here on their own; they are passed to each
        /// extract formula. Every Process call is awaited in turn, and an exception from one ends
        /// the loop and propagates out of this method.
        /// </summary>
        public override async Task<IDatasourceCalculateResult> Calculate(
            Workbook wb,
            IArchiveLogger reportLogger,
            CancellationToken cancellationToken)
        {
            DatasourceCalculateResult result = new DatasourceCalculateResult();

            List<AIMODELEDEXPORTFormula> modeledExportFormulas = _evaluatorService.Formulas.GetFormulas<AIMODELEDEXPORTFormula>();

            List<AIEXTRACTFormula> reportFormulas = _evaluatorService.Formulas.GetFormulas<AIEXTRACTFormula>();

            List<AITIERFormula> tierFormulas = _evaluatorService.Formulas.GetFormulas<AITIERFormula>();

            List<AIOPTIONFormula> optionFormulas = _evaluatorService.Formulas.GetFormulas<AIOPTIONFormula>();

            foreach (AIMODELEDEXPORTFormula f in modeledExportFormulas)
                await f.Process(_adaptiveApi, cancellationToken);

            foreach (AIEXTRACTFormula formula in reportFormulas)
                await formula.Process(_adaptiveApi, _metadata, tierFormulas, optionFormulas, cancellationToken);

            // Set from whether any export or extract formulas exist, not from what their
            // processing did.
            result.WorkbookModified = modeledExportFormulas.Any() || reportFormulas.Any();

            return result;
        }

        public override DatasourceCalculateResult ProcessInput(
            Workbook workbook,
            IArchiveLogger reportLogger,
            CancellationToken cancellationToken)
        {
            DatasourceCalculateResult result = new DatasourceCalculateResult();

            // Formulas already in error are left out, so they are neither uploaded nor counted
            // below.
            List<AIINPUTFormula> inputFormulas = _evaluatorService.Formulas.GetFormulas<AIINPUTFormula>().Where(x => !x.IsError).ToList();

            List<AIMODELEDINPUTFormula> modeledInputFormulas = _evaluatorService.Formulas.GetFormulas<AIMODELEDINPUTFormula>().Where(x => !x.IsError).ToList();

            // With no usable input formulas, the result is returned without this method setting
            // InputTuples.
            if (inputFormulas.Any() || modeledInputFormulas.Any())
            {
                // Runs the asynchronous upload work synchronously because this override returns a
                // plain result.
                AsyncHelper.RunSync(async () =>
                {
                    // Keyed by worksheet name; each map is read from the sheet's AIINPUT_MAP
                    // custom property the first time a formula on that sheet is seen.
                    Dictionary<string, Dictionary<string, string>> tupleMaps = new Dictionary<string, Dictionary<string, string>>();

                    AdaptiveInputTupleTable inputTupleTable = new AdaptiveInputTupleTable();

                    try
                    {
                        List<AIInputUploadEntry> aiinputEntries = new List<AIInputUploadEntry>();

                        foreach (AIINPUTFormula formula in inputFormulas)
                        {
                            // Only a successfully parsed map is stored, so a sheet with no
                            // property or invalid JSON is checked again for each of its formulas.
                            if (!tupleMaps.ContainsKey(formula.Location.Worksheet.Name))
                            {
                                // Check if there is a tuple map for this worksheet
                                Aspose.Cells.Properties.CustomProperty tupleMapProperty = formula.Location.Worksheet.CustomProperties["AIINPUT_MAP"];

                                if (tupleMapProperty != null)
                                {
                                    // Store the tuple map for this worksheet
                                    try
                                    {
                                        tupleMaps[formula.Location.Worksheet.Name] = JsonConvert.DeserializeObject<Dictionary<string, string>>(tupleMapProperty.Value);
                                    }
                                    catch { }
                                }
                            }

                            // Yields null for sheets with no stored map, and that null is passed
                            // on to Process.
                            Dictionary<string, string> tupleMap = tupleMaps.GetValueOrDefault(formula.Location.Worksheet.Name);

                            AIInputUploadEntry entry = formula.Process(_metadata, tupleMap);

                            aiinputEntries.Add(entry);
                        }

                        // Entries without a value are dropped. Each GroupKey becomes one upload
                        // call, and the group's first entry supplies the version, header, sheet
                        // name and plan flag for all of its rows.
                        List<IGrouping<string, AIInputUploadEntry>> aiinputGroups = aiinputEntries.Where(x => x.HasValue).GroupBy(x => x.GroupKey).ToList();

                        foreach (IGrouping<string, AIInputUploadEntry> aiinputGroup in aiinputGroups)
                        {
                            AIInputUploadEntry first = aiinputGroup.First();

                            try
                            {
                                // Upload the data in the cube
                                List<AIMessage> aiinputMessages = new List<AIMessage>();

                                // Row positions here are the indexes that the API's messages refer
                                // to.
                                List<List<string>> rows = aiinputGroup.Select(x => x.Row).ToList();

                                // Standard-account groups take the upload call that has no sheet
                                // name or plan flag.
                                if (first.IsStandardAccount)
                                {
                                    aiinputMessages = (await _adaptiveApi.UploadStandardData(
                                        first.Version,
                                        first.Header,
                                        rows,
                                        cancellationToken)).Messages;
                                }
                                else
                                {
                                    aiinputMessages = (await _adaptiveApi.UploadCubeData(
                                        first.Version,
                                        first.SheetName,
                                        first.IsPlan,
                                        first.Header,
                                        rows,
                                        cancellationToken)).Messages;
                                }

                                if (aiinputMessages.Any())
                                {
                                    foreach (AIMessage message in aiinputMessages.ToList())
                                    {
                                        int row = message.ParseRow();

                                        // Messages with no parsable row, or a row past the end,
                                        // stay in the list; with 3 rows, a message for row 5 is
                                        // kept.
                                        if (row == -1 || row >= rows.Count)
                                            continue;

                                        string rowSelection = rows[row].ToDelimitedList("|");

                                        // Matches by the row's values joined with "|", so when two
                                        // entries have identical rows the first one gets the
                                        // error.
                                        AIInputUploadEntry entry = aiinputGroup.FirstOrDefault(x => x.Row.ToDelimitedList("|") == rowSelection);

                                        if (entry == null)
                                            continue;

                                        entry.AIInputFormula.SetError(new Exception(message.Message));

                                        // Removal is safe because the loop walks a copy; whatever
                                        // remains afterwards is the set of unmatched messages.
                                        aiinputMessages.Remove(message);
                                    }

                                    // For any messages left that couldn't be parsed, throw an exception
                                    if (aiinputMessages.Any())
                                        throw new Exception(aiinputMessages?.Select(x => x.Message).ToDelimitedList(", "));
                                }
                            }
                            catch (Exception ex)
                            {
                                // For any cells that failed, set the error
                                aiinputGroup.ToList()
                                    .ForEach(x =>
                                    {
                                        // Entries already given a row-specific message keep it;
                                        // the rest of the group receives this exception, including
                                        // when unmatched messages were thrown above.
                                        if (!x.AIInputFormula.IsError)
                                        {
                                            x.AIInputFormula.SetError(ex);
                                        }
                                    });
                            }
                        }

                        // Upload Modled Inputs
                        foreach (AIMODELEDINPUTFormula formula in modeledInputFormulas)
                            await formula.Process(_adaptiveApi, cancellationToken);

                        // Set the tuples
                        inputTupleTable.SetTuples(
                            _metadata,
                            inputFormulas,
                            modeledInputFormulas,
                            tupleMaps);

                        // Both counters receive the combined formula count, including input
                        // formulas that the upload marked as errors. They are set only when no
                        // exception reaches the outer catch.
                        DataPointsTotal = inputFormulas.Count + modeledInputFormulas.Count;

                        DataPointsProcessed = inputFormulas.Count + modeledInputFormulas.Count;
                    }
                    catch (Exception ex)
                    {
                        // Failures from reading formulas, from modeled input processing or from
                        // setting tuples are collected on the result rather than thrown.
                        result.Exceptions.Add(ex);
                    }

                    // Copied whether or not the try block completed, so it holds whatever the
                    // tuple table contains at this point.
                    result.InputTuples = inputTupleTable.InputTuples.ToList();
                });
            }

            return result;
        }
    }
}
