/*
 * Calculates a workbook only when its custom document properties mark it as an Adaptive report. It
 * parses the embedded report specification, expands each design sheet onto the worksheets tagged
 * with its key, and builds one DesignSheetService per worksheet. Those services then load tuple
 * tables, fetch data (in parallel when allowed) and write values into cells, after which deferred
 * autofits, telemetry and AIINPUT cell-to-tuple mappings are applied. Per-sheet filter overrides
 * are read from "RW4AIDIM_" sheet properties and also decide the sheet name stored as
 * "RW4AISHEETNAME". Exceptions raised during the run are logged and collected into the result
 * rather than rethrown.
 */
using System.Text;

using Aspose.Cells;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Data;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Telemetry;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.CalcService
{
    public class AdaptiveCalculationService : BaseCalculationService
    {
        private readonly AdaptiveMetadata _metadata;
        private readonly IAdaptiveAPI _adaptiveApi;
        private readonly IRelativeStartDate _relativeStartDateOptions;
        private readonly ISettingsRepositoryService _settingsService;

        /// <summary>
        /// Never set after construction, so every DesignSheetService receives false for its
        /// diagnostics flag.
        /// </summary>
        private readonly bool _diagnosticsMode = false;
        /// <summary>
        /// Guards updates to DataPointsProcessed when several sheet jobs report progress from
        /// parallel tasks.
        /// </summary>
        private readonly Object _lock = new Object();

        public AdaptiveCalculationService(IEvaluatorService evaluatorService, AdaptiveMetadata metadata,
            IAdaptiveAPI? adaptiveApi,
            IRelativeStartDate? relativeStartDateOptions, ISettingsRepositoryService settingsService) : base(evaluatorService, 500)
        {
            _metadata = metadata;
            _adaptiveApi = adaptiveApi;
            _relativeStartDateOptions = relativeStartDateOptions;
            _settingsService = settingsService;
        }

        /// <inheritdoc />
        public override void RegisterCustomFormulas()
        {
        }

        /// <summary>
        /// Non-Adaptive workbooks get an empty result with WorkbookModified false. For Adaptive
        /// workbooks WorkbookModified is true even when exceptions were captured, because the flag
        /// depends only on the property check.
        /// </summary>
        public override async Task<IDatasourceCalculateResult> Calculate(Workbook workbook,
            IArchiveLogger? reportLogger,
            CancellationToken cancellationToken)
        {
            DatasourceCalculateResult result = new DatasourceCalculateResult();
            // Either document property on its own is enough to treat the workbook as an Adaptive
            // report.
            bool isAdaptiveReport = workbook.CustomDocumentProperties.Contains("AdaptiveVersioningInfo") ||
                                    workbook.CustomDocumentProperties.Contains("AdaptiveReportingVersion");
            if (isAdaptiveReport)
            {
                try
                {
                    //Ensure RelativeStartDate Service is specified and Getting the Relative Start Date
                    if (_relativeStartDateOptions == null)
                    {
                        // Thrown inside the try, so it ends the calculation through the catch
                        // below and is added to result.Exceptions instead of reaching the caller.
                        throw new ApplicationException("Missing Relative Start Date Options");
                    }

                    // Debug text with one line per dimension. A secured dimension also gets a
                    // tab-indented JSON array of its visible item names, followed by a blank line.
                    StringBuilder adaptiveAccessRules = new StringBuilder();
                    foreach (AdaptiveDimension dimension in _metadata.GetDimensions())
                    {
                        adaptiveAccessRules.AppendLine($"Dimension Security: {dimension.Type} - {dimension.Name} - {dimension.InternalId} - {(dimension.IsSecured ? "SECURED" : "FULL ACCESS")}");
                        if (dimension.IsSecured)
                        {
                            List<string> visibleItems = dimension.GetVisibleItems().Select(x => x.Name).ToList();
                            adaptiveAccessRules.AppendLine($"\t{JsonConvert.SerializeObject(visibleItems)}");
                            adaptiveAccessRules.AppendLine("");
                        }
                    }

                    reportLogger?.LogItemDebug("adaptive_access_rules.txt", adaptiveAccessRules.ToString());

                    AdaptiveReport xlReport = AocParser.GetAdaptiveReportWithAspose(workbook, _metadata.StratumMap, _relativeStartDateOptions);
                    reportLogger?.LogItemDebug("aoc_report.json", xlReport);
                    var specs = xlReport.GetSpecificationsForLogging();
                    // The spec index goes into the file name, so two specs with the same name
                    // still log to different files. Empty specs are skipped but still use up their
                    // index, which keeps numbers equal to spec positions.
                    for (var index = 0; index < specs.Count; index++)
                    {
                        string spec = specs[index];
                        if (!string.IsNullOrEmpty(spec))
                        {
                            var name = AocParser.GetNameFromPossibleXml(spec);
                            var fileName = $"aoc_spec_{index} - {name}.xml";
                            reportLogger?.LogItemDebug(fileName, spec);
                        }
                    }

                    //Common Global Filters to all datapoints
                    List<Element> commonFilters = new List<Element>()
                    {
                        new Element(_metadata.GetDefaultLevel(), EntityType.Level, -1,
                            false),
                        new Element(_metadata.GetDefaultVersion(), EntityType.Version, -1,
                            false)
                    };

                    // Services are collected first and run in later passes. Every service receives
                    // the same common Level and Version filters, built from the metadata defaults.
                    List<DesignSheetService> designSheetServices = new List<DesignSheetService>();
                    //Defer AutoFits until the end, so the Aspose workbook doesn't slow down (not positive that it does anything)
                    Dictionary<Worksheet, List<ExpandChange>> deferredAutoFits =
                        new Dictionary<Worksheet, List<ExpandChange>>();
                    //Prep Sheets
                    foreach (DesignSheetInfo designSheet in xlReport.DesignSheets)
                    {
                        cancellationToken.CheckCancel();
                        // One design sheet can match several worksheets. If none match, firstSheet
                        // is null and the inner loop creates no services.
                        List<Worksheet> sheets = GetWorksheetsForDesignSheet(workbook, designSheet);
                        string firstSheet = sheets.FirstOrDefault()?.Name;
                        // Group expansion is computed once per design sheet, using the first
                        // matching worksheet's name. The same change list is then applied to each
                        // matching worksheet.
                        List<ExpandChange> autofitChanges = designSheet.ExpandGroups(_metadata, firstSheet);
                        var filterKeys = GetSheetNameFilterKeys(sheets);
                        foreach (Worksheet sheet in sheets)
                        {
                            // The same list instance is stored for every worksheet, so the final
                            // autofit pass repeats these changes on each sheet.
                            deferredAutoFits[sheet] = autofitChanges;
                            autofitChanges.ForEach(x => x.ApplyChange(sheet));
                            List<Element> filterOverrides = GetFilterOverrides(sheet, _metadata);
                            // Only dimensions whose values differ between the sibling worksheets
                            // take part in the name, as GetSheetNameFilterKeys decides.
                            string sheetName = GetSheetName(filterOverrides, filterKeys);
                            sheet.CustomProperties.Add("RW4AISHEETNAME", sheetName);
                            DesignSheetService designSheetService = new DesignSheetService(_adaptiveApi, designSheet,
                                sheetName, sheet, _metadata, commonFilters, xlReport.WorkbookFilters, filterOverrides,
                                _diagnosticsMode, reportLogger, cancellationToken);
                            designSheetServices.Add(designSheetService);
                        }
                    }

                    //Log Updated Report
                    reportLogger?.LogItemDebug("aoc_report_expanded.json", xlReport);

                    //Load Tuples
                    foreach (DesignSheetService job in designSheetServices)
                    {
                        cancellationToken.CheckCancel();
                        // Runs before the specification is removed from the workbook below and
                        // before any data is fetched, so TupleTable is filled when the tuple count
                        // is summed.
                        job.LoadTupleTable(xlReport.ReportDate, _metadata.StratumMap);
                    }

                    //Removing AocReport so AocDownloader is not enabled in the sub workbook
                    AocParser.RemoveAdaptiveSpecification(workbook);

                    //GetData
                    int tupleCount = designSheetServices.Sum(x => x.TupleTable.GetAllTuples().Count);
                    // Progress counters start here. Each job's callback adds the number of data
                    // points it has just processed.
                    DataPointsTotal = tupleCount;
                    DataPointsProcessed = 0;
                    //Parallelism can be disabled in the Admin Console General Settings tab
                    if (_settingsService.GetSettings().MaxThreads > 1 &&
                        _adaptiveApi.AllowMultiThreadedSheetProcessing)
                    {
                        var options = new ParallelOptions()
                        {
                            MaxDegreeOfParallelism = _settingsService.GetSettings().MaxThreads,
                        };

                        // Each job is one worksheet's service, so at most MaxThreads worksheets
                        // load data at the same time.
                        await Parallel.ForEachAsync(designSheetServices, options, async (job, ct) => {
                            await job.LoadTupleData(i =>
                            {
                                //Updating from another thread. Must manage the state with a lock 
                                lock (_lock)
                                {
                                    DataPointsProcessed += i;
                                }
                            });
                        });
                    }
                    else
                    {
                        foreach (DesignSheetService job in designSheetServices)
                        {
                            await job.LoadTupleData(i =>
                            {
                                DataPointsProcessed += i;
                            });
                        }
                    }

                    //Distribute Data
                    reportLogger?.LogDebug($"DistributeData - Begin designSheetServices count {designSheetServices.Count}");
                    foreach (DesignSheetService job in designSheetServices)
                    {
                        cancellationToken.CheckCancel();
                        // Data is distributed one sheet at a time. A sheet's exceptions are copied
                        // into the result afterwards, so a failing sheet does not stop the sheets
                        // after it.
                        job.DistributeData(xlReport, xlReport.ReportDate, _metadata.StratumMap);
                        result.Exceptions.AddRange(job.Exceptions);
                    }
                    reportLogger?.LogDebug("DistributeData - End");

                    // Apply Autofit at the end so Aspose only fits on the final data
                    reportLogger?.LogDebug($"DeferredAutoFits - Begin deferredAutoFits count {deferredAutoFits.Count}");
                    foreach (var deferredAutoFit in deferredAutoFits)
                    {
                        var sheet = deferredAutoFit.Key;
                        // Autofit runs after all cells hold final values, using the change lists
                        // recorded per worksheet during preparation.
                        deferredAutoFit.Value.ForEach(x => x.ApplyAutoFit(sheet));
                    }
                    reportLogger?.LogDebug("DeferredAutoFits - End");

                    //Log Telemetry
                    DataPointsTotal = tupleCount;
                    DataPointsProcessed = tupleCount; //Just in case two threads skip adding to processed out of race conditions

                    // Reuses the tuple tables built above. This list also feeds the AIINPUT lookup
                    // below, so that lookup is empty when no tuples exist.
                    List<AITuple> allTuples =
                        designSheetServices.SelectMany(x => x.TupleTable.GetAllTuples()).ToList();
                    reportLogger?.LogDebug($"All Tuples - {allTuples.Count}");
                    // Telemetry is produced only when at least one tuple exists. Otherwise
                    // AdditionalReportDetails is left unset.
                    if (allTuples.Any())
                    {
                        TelemetryTupleTable telemetryTupleTable = new TelemetryTupleTable(allTuples);
                        result.AdditionalReportDetails = telemetryTupleTable.Log;
                    }


                    //Remove scratch sheet and process input formulas on spreadsheet cells
                    workbook.Worksheets.RemoveAt("CrossfireHiddenWorksheet");

                    // These formulas are registered with the evaluator, which is outside this
                    // file. They are grouped by sheet so each worksheet gets its own mapping
                    // property.
                    List<AIINPUTFormula> aiinputFormulas = _evaluatorService.Formulas.GetFormulas<AIINPUTFormula>();
                    reportLogger?.LogDebug($"AIINPUTFormula - Begin aiinputFormulas count {aiinputFormulas.Count}");
                    // Tuple coordinates are shifted down by one to match the formulas' InputRow
                    // and InputCol. For example, a tuple at Row 5, Column 3 on "Sheet1" is keyed
                    // "Sheet1_4_2", which matches a formula with InputRow 4 and InputCol 2.
                    // ToLookup allows several tuples per key; only the first is used.
                    var lookup = allTuples.ToLookup(x => $"{x.SheetName}_{x.Row - 1}_{x.Column - 1}", x => x);
                    var mappings = new Dictionary<string, string>();
                    // The mappings dictionary is created once, outside this loop, and is
                    // cleared for each sheet, so each sheet's AIINPUT_MAP holds only the
                    // entries of that sheet.
                    foreach (IGrouping<string, AIINPUTFormula> grouping in aiinputFormulas.GroupBy(x => x.Location.SheetName))
                    {
                        mappings.Clear();
                        foreach (AIINPUTFormula formula in grouping)
                        {
                            try
                            {
                                // Formulas that already contain a tuple, and cells with no
                                // matching tuple, are skipped without an error.
                                if (formula.HasTupleInFormula) continue;
                                string key = $"{formula.Location.SheetName}_{formula.InputRow}_{formula.InputCol}";
                                if (!lookup.Contains(key)) continue;
                                AITuple? aiTuple = lookup[key].FirstOrDefault();
                                if (aiTuple == null)
                                {
                                    throw new Exception($"AIInput formula does not point to an Adaptive Cell: Sheet '{formula.Location.SheetName}' Row {formula.InputRow}  Col {formula.InputCol}");
                                }
                                // Any failure here is caught per formula, so one bad cell is
                                // recorded and the remaining formulas on the sheet are still
                                // mapped.
                                aiTuple.ValidateForInput();


                                // Uses the same numbers as the lookup key, e.g. InputRow 4 and
                                // InputCol 2 give "R4C2". A later formula at the same address
                                // overwrites the earlier entry.
                                string cellAddress = $"R{formula.InputRow}C{formula.InputCol}";

                                mappings[cellAddress] = aiTuple.Key;
                            }
                            catch (Exception e)
                            {
                                result.Exceptions.Add(e);
                                reportLogger?.LogError(e, "AIINPUT Cell Error");
                            }
                        }
                        if (mappings.Any())
                        {
                            // Every formula in the group shares one sheet name, so the first
                            // formula's worksheet receives the JSON map of cell address to tuple
                            // key.
                            Worksheet mappingSheet = grouping.First().Location.Worksheet;
                            string serializedMappings = JsonConvert.SerializeObject(mappings);
                            mappingSheet.CustomProperties.Add("AIINPUT_MAP", serializedMappings);
                        }
                    }
                    reportLogger?.LogDebug("AIINPUTFormula - End");
                }
                catch (Exception e)
                {
                    // Catches everything from the steps above, so one failure ends the calculation
                    // for the rest of the workbook. The result is still returned with
                    // WorkbookModified true.
                    reportLogger?.LogError(e, "Adaptive Calculate Exception");
                    result.Exceptions.Add(e);
                }
            }

            result.WorkbookModified = isAdaptiveReport;
            return result;
        }

        public override DatasourceCalculateResult ProcessInput(Workbook workbook, IArchiveLogger? reportLogger,
            CancellationToken cancellationToken)
        {
            // Input processing does nothing for this datasource and returns an empty result.
            return new DatasourceCalculateResult();
        }

        /// <summary>
        /// Builds one word per dimension and joins them with spaces. For example, overrides of one
        /// level and two dimension members, both of which vary between sheets, give "&lt;level
        /// name&gt; Summary". An empty override list gives an empty string.
        /// </summary>
        private string GetSheetName(List<Element> filterOverrides, List<string> filterKeys)
        {
            //Build Sheetname
            if (filterOverrides.Count > 0)
            {
                //Filter by Filtering Dimensions
                var filtered = filterOverrides.Where(x => filterKeys.Contains(x.DimensionKey)).ToList();
                // When none of the overrides belongs to a varying dimension, all overrides are
                // used, so the name is not left empty.
                if (filtered.Count == 0)
                {
                    filtered = filterOverrides.ToList();
                }
                
                List<string> strings = new List<string>();
                //Group by Dimension
                foreach (IGrouping<string, Element> grouping in filtered.GroupBy(x => x.DimensionKey))
                {
                    List<string> elementValues = new List<string>();
                    foreach (Element element in grouping)
                    {
                        // Uncategorized elements carry an id resolved by GetFilterOverrides, so
                        // their name comes from a separate metadata lookup.
                        if (element.IsUncategorized)
                        {
                            string uncatName =
                                _metadata.GetElementNameUncategorized(element.EntityType, element.EntityId,
                                    element.Id, 0);
                            elementValues.Add(uncatName);
                        }
                        else
                        {
                            string elementName =
                                _metadata.GetElementName(element.EntityType, element.EntityId, element.Id, 0);
                            elementValues.Add(elementName);
                        }
                    }

                    // A dimension with several selected elements shows as "Summary" instead of
                    // listing every name.
                    strings.Add(elementValues.Count == 1 ? elementValues[0] : "Summary");
                }

                return string.Join(" ", strings);
            }

            return string.Empty;
        }

        /// <summary>
        /// Isolates the Dimension Keys used by sheet name (used to filter filterOverrides from other sheets that are not needed)
        /// </summary>
        /// <param name="sheets"></param>
        /// <returns></returns>
        private List<string> GetSheetNameFilterKeys(List<Worksheet> sheets)
        {
            // Reads the overrides of every sibling worksheet and finds the dimension keys that
            // appear on any of them.
            var filterOverrides = sheets.Select(x => GetFilterOverrides(x, _metadata)).ToList();
            var filterKeys = filterOverrides.SelectMany(filters => filters.Select(x => x.DimensionKey)).Distinct().ToList();

            //Filter filterKeys that are not uniq dimensions - ignore those filter dimensions in the naming 
            var result = new List<string>(filterKeys);
            foreach (var filterKey in filterKeys)
            {
                // A key is dropped when it has only one distinct element Id across all sheets. For
                // example, if three sheets share version 7 but use levels 1, 2 and 3, only the
                // level key remains.
                if (filterOverrides.SelectMany(x => x.Where(y => y.DimensionKey == filterKey)).Select(x => x.Id).Distinct().Count() == 1)
                {
                    result.Remove(filterKey);
                }
            }

            return result;
        }

        private static List<Worksheet> GetWorksheetsForDesignSheet(Workbook wb, DesignSheetInfo designSheet)
        {
            // Matches worksheets by their "AdaptiveReportingSheetKey" custom property and keeps
            // workbook order.
            return wb.Worksheets.Where(x =>
                x.CustomProperties.Any(y =>
                    y.Name == "AdaptiveReportingSheetKey" && y.Value == designSheet.SheetKey)).ToList();
        }

        /// <summary>
        /// For formula filtering of interval data that can be at a level lower than what is applied
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="metadata"></param>
        /// <returns></returns>
        private static List<Element> GetFilterOverrides(Worksheet sheet, AdaptiveMetadata metadata)
        {
            // Property names have the form "RW4AIDIM_<entityId>:<dimensionType>". The value is
            // either one integer or a JSON integer array, e.g. "RW4AIDIM_2:-1" with value "[4,9]"
            // yields two Level elements.
            List<Element> result = new List<Element>();
            foreach (var customProperty in sheet.CustomProperties)
            {
                if (customProperty.Name.StartsWith("RW4AIDIM_"))
                {
                    string substring = customProperty.Name.Replace("RW4AIDIM_", "");
                    if (!substring.Contains(":"))
                    {
                        // A matching name without a colon, or with more than one colon, ends the
                        // scan, so later properties on that sheet are not read.
                        break;
                    }
                    string[] split = substring.Split(':');
                    if (split.Length != 2)
                    {
                        break;
                    }

                    // TryParse leaves 0 on failure, so an unparsable entity id is treated as
                    // Account and an unparsable dimension type as 0.
                    int.TryParse(split[0], out int entityId);
                    int.TryParse(split[1], out int dimensionType);
                    string value = customProperty.Value;
                    List<int> ids = new List<int>();
                    if (value.Contains("["))
                    {
                        List<int> idsJSON = JsonConvert.DeserializeObject<List<int>>(value);
                        ids.AddRange(idsJSON);
                    }
                    else
                    {
                        // A non-array value that fails to parse becomes id 0.
                        int.TryParse(value, out int id);
                        ids.Add(id);
                    }

                    //Account = 0, Version = 1, Level = 2, Time = 3, Currency = 4, Dimension = 5, AccountAttribute = 6, LevelAttribute = 7, DimensionAttribute = 8

                    EntityType type = EntityType.None;
                    // Entity ids outside 0 to 8 leave the type as None.
                    if (entityId == 0)
                    {
                        type = EntityType.Account;
                    }
                    if (entityId == 1)
                    {
                        type = EntityType.Version;
                    }
                    if (entityId == 2)
                    {
                        type = EntityType.Level;
                    }
                    if (entityId == 3)
                    {
                        type = EntityType.Time;
                    }
                    if (entityId == 4)
                    {
                        type = EntityType.Currency;
                    }
                    if (entityId == 5)
                    {
                        type = EntityType.Dimension;
                    }
                    if (entityId == 6)
                    {
                        type = EntityType.AccountAttribute;
                    }
                    if (entityId == 7)
                    {
                        type = EntityType.LevelAttribute;
                    }
                    if (entityId == 8)
                    {
                        type = EntityType.DimensionAttribute;
                    }

                    foreach (int id in ids)
                    {
                        Element? element = null;
                        // Negative ids mark uncategorized members. Metadata resolves them to a
                        // real id, and the element is flagged so GetSheetName uses the
                        // uncategorized name lookup.
                        if (id >= 0) 
                        {
                            element = new Element(id, type, dimensionType, false);
                        } 
                        else
                        {
                            element = new Element(metadata.GetUncategorizedElementId(type, dimensionType, id, AdaptiveMetadata.UncategorizedIdTypeEnum.ParentIdUsedForDataQuery), type, dimensionType, true);
                        }

                        result.Add(element);
                    }
                }
            }

            return result;
        }


    }
}
