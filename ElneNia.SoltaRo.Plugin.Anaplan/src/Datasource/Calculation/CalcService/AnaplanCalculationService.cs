/*
 * Refreshes report worksheets with data from remote planning modules and writes input cells back
 * to those modules. Calculate parses the report spec, builds one query per view, loads all queries
 * in parallel, and then fills each view's data cells. To fill a cell, it decodes CHOOSE formulas
 * in the header ranges into member ids and matches them against the loaded tuple keys. The cell
 * tuples it records are used to attach ANAPLANINPUT_ custom properties to input formulas.
 * ProcessInput posts successful ANAPLANINPUTFormula values to their module, grouped by GroupKey,
 * and clears the cells that were posted. Both methods report progress through the base class's
 * DataPointsTotal and DataPointsProcessed.
 */
using Aspose.Cells;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.Data;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.Data.Model;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.ReportParser;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.HttpRecorder;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.CalcService
{
    public class AnaplanCalculationService : BaseCalculationService
    {
        private readonly IAnaplanDataProvider _dataProvider;
        private readonly ILogger _logger;

        /// <summary>
        /// Passes the evaluator service and the value 500 to the base constructor. The data
        /// provider supplies the per-module clients that both ProcessInput and Calculate go
        /// through.
        /// </summary>
        public AnaplanCalculationService(IEvaluatorService evaluatorService,
            IAnaplanDataProvider dataProvider,
            ILogger logger) : base(evaluatorService, 500)
        {
            _dataProvider = dataProvider;
            _logger = logger;
        }

        /// <summary>
        /// A workbook counts as a report only when the parser returns a spec with at least one
        /// sheet. Calculate parses the workbook again afterwards instead of reusing this spec.
        /// </summary>
        private bool IsAnaplanReport(Workbook workbook)
        {
            var spec = AnaplanReportParser.ParseReportSpec(workbook);
            return (spec != null && spec.AnaplanSheets.Any());
        }

        /// <summary>
        /// Registers the input formula type with the evaluator, so ProcessInput and Calculate can
        /// later fetch its instances through _evaluatorService.Formulas.
        /// </summary>
        public override void RegisterCustomFormulas()
        {
            _evaluatorService.RegisterCustomFormula<ANAPLANINPUTFormula>();
        }
        /// <summary>
        /// Formulas already in error are dropped. Of the rest, only IsSuccess ones are posted, in
        /// groups by GroupKey, with one PostMutationRequest per group. A failing AddChange marks
        /// only that formula. A failing module lookup or PostData marks every formula in the group.
        /// Only an exception outside the group loop reaches result.Exceptions.
        /// </summary>
        public override DatasourceCalculateResult ProcessInput(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            var result = new DatasourceCalculateResult();
            var inputFormulas = _evaluatorService.Formulas.GetFormulas<ANAPLANINPUTFormula>().Where(x => !x.IsError).ToList();
            if (inputFormulas.Any())
            {
                var tupleTable = new AdaptiveInputTupleTable();
                try
                {
                    // Example: five successful formulas with GroupKeys A, A, B, A, B give two
                    // groups of three and two, so there are two posts. Formulas that are neither
                    // errors nor successes are not posted, but they still count below.
                    var inputLists = inputFormulas.Where(x => x.IsSuccess).GroupBy(x => x.InputTuple.GroupKey).Select(x => x.ToList()).ToList();
                    foreach (var submitGroup in inputLists)
                    {
                        try
                        {
                            // The first move's tuple supplies the workspace, model and module ids
                            // used for the whole group.
                            var tuple = submitGroup.First().InputTuple;
                            var moduleProvider = _dataProvider.GetModuleDataProvider(tuple.WorkspaceId, tuple.ModelId, tuple.ModuleId);
                            var postData = new PostMutationRequest(moduleProvider.GetDimensionListIncludingLineItems().ToList());
                            // Moves whose AddChange threw are tracked so they are not cleared
                            // below. The post still goes ahead with the changes that were added.
                            var failedMoves = new HashSet<ANAPLANINPUTFormula>();
                            foreach (var move in submitGroup)
                            {
                                try
                                {
                                    postData.AddChange(move.InputTuple, move.InputValue);
                                }
                                catch (Exception ex)
                                {
                                    move.SetError(ex);
                                    failedMoves.Add(move);
                                }
                            }
                            // One post per group. If it throws, the catch sets that exception on
                            // every move in the group, including moves already failed by
                            // AddChange.
                            moduleProvider.PostData(postData);

                            foreach (var move in submitGroup)
                            {
                                // After a successful post, each input cell whose value was added
                                // is cleared to an empty string.
                                if (failedMoves.Contains(move)) continue;
                                move.SetValue(string.Empty);
                            }
                        }
                        catch (Exception ex)
                        {
                            foreach (var move in submitGroup)
                            {
                                move.SetError(ex);
                            }
                        }
                    }
                    // Runs after every group, including failed ones, over all non-error formulas.
                    // Both counters jump straight to that count, because there is no per-group
                    // progress.
                    tupleTable.SetTuples(inputFormulas, _dataProvider);
                    DataPointsTotal = inputFormulas.Count;
                    DataPointsProcessed = inputFormulas.Count;
                }
                catch (Exception e)
                {
                    result.Exceptions.Add(e);
                }
                // Filled even when an exception was caught above, using whatever the tuple table
                // holds at that point.
                result.InputTuples = tupleTable.InputTuples.ToList<IInputTupleLog>();
            }
            return result;
        }
        /// <summary>
        /// Runs synchronously and returns an already completed task. It works in three stages:
        /// build the queries, load the data in parallel, then distribute it into cells. A failure
        /// in one view is wrapped with the sheet name and view id, and the other views continue.
        /// </summary>
        public override Task<IDatasourceCalculateResult> Calculate(Workbook wb,
            IArchiveLogger reportLogger,
            CancellationToken cancellationToken)
        {
            var result = new DatasourceCalculateResult();

            var isAnaplanReport = IsAnaplanReport(wb);
            // WorkbookModified mirrors the report check, so a non-report workbook comes back
            // untouched and with no exceptions.
            result.WorkbookModified = isAnaplanReport;

            if (!isAnaplanReport)
            {
                return Task.FromResult((IDatasourceCalculateResult)result);
            }

            var report = AnaplanReportParser.ParseReportSpec(wb);
            // The null-conditional skips logging the parsed spec when no report logger is given.
            reportLogger?.LogItemDebug("anaplan_report", report);
            try
            {

                var queryList = new List<AnaplanQuery>();

                foreach (var sheet in report.AnaplanSheets)
                {
                    foreach (var view in sheet.Views)
                    {
                        cancellationToken.CheckCancel();
                        try
                        {
                            // The "N" format gives 32 hex digits without hyphens. The model id is
                            // also upper-cased before the module lookup.
                            var wsId = view.WorkspaceId.ToString("N");
                            var mdId = view.ModelId.ToString("N").ToUpper();
                            var moduleClient = _dataProvider.GetModuleDataProvider(wsId, mdId, view.ModuleId);


                            var rowAxis = view.ToQueryAxis(view.PersistentRowData);
                            var colAxis = view.ToQueryAxis(view.PersistentColumnData);
                            var pageAxis  = view.ToPageQueryAxis(view.PersistentPageData);

                            // Each filter override replaces the page selection for its dimension.
                            // It removes any existing entry at the same index from both Dimensions
                            // and Members, which keeps the two lists aligned, then appends the
                            // override with a single member. Example: Dimensions [10, 20] with an
                            // override on 10 become [20, 10].
                            foreach (var filterOverride in GetFilterOverrides(sheet.Worksheet))
                            {
                                var idx = pageAxis.Dimensions.IndexOf(filterOverride.Dimension);
                                if (idx != -1)
                                {
                                    pageAxis.Dimensions.RemoveAt(idx);
                                    pageAxis.Members.RemoveAt(idx);
                                }
                                pageAxis.Dimensions.Add(filterOverride.Dimension);
                                pageAxis.Members.Add(new List<long> { filterOverride.Member} );
                            }

                            // Each axis counts as at least 1, so an empty axis does not zero the
                            // total. For example, 4 row members and an empty column axis give 4 *
                            // 1 = 4 cells.
                            var rowCount = Math.Max(rowAxis.Members.MultiplyCount(), 1);
                            var colCount = Math.Max(colAxis.Members.MultiplyCount(),1);
                            var totalCount = rowCount * colCount;
                            var query = new AnaplanQuery()
                            {
                                ModuleDataProvider = moduleClient,
                                RowsAxis = rowAxis,
                                ColsAxis = colAxis,
                                PagesAxis = pageAxis,
                                CellCount = totalCount,
                                View = view
                            };
                            queryList.Add(query);
                        }
                        catch (Exception ex)
                        {
                            result.Exceptions.Add(new Exception($"Failed to produce query on Sheet '{view.AnaplanWorksheet.Worksheet.Name}', View '${view.Id}'", ex));
                        }
                    }
                }


                // The totals are fixed before loading, so progress rises from 0 as each query
                // finishes.
                var totalDataPoints = queryList.Sum(x => x.CellCount);
                DataPointsTotal = totalDataPoints;
                DataPointsProcessed = 0;
                // Queries load concurrently. A query whose load throws keeps a null DataResult,
                // and every cell of that view then shows #VALUE! during distribution.
                Parallel.ForEach(queryList, query =>
                {
                    try
                    {
                        cancellationToken.CheckCancel();
                        query.DataResult = query.ModuleDataProvider.LoadData(query.RowsAxis, query.ColsAxis, query.PagesAxis, cancellationToken);
                        DataPointsProcessed += query.CellCount;
                    }
                    catch (Exception ex)
                    {
                        result.Exceptions.Add(new Exception($"Failed to refresh data on Sheet '{query.View.AnaplanWorksheet.Worksheet.Name}', View '{query.View.Id}'", ex));
                    }
                });

                var tupleList = new List<AnaplanCellTuple>();
                var logList = new List<AnaplanTupleLogEntry>();
                foreach (var query in queryList)
                {
                    cancellationToken.CheckCancel();
                    try
                    {
                        var sheet = query.View.AnaplanWorksheet.Worksheet;
                        var workbook = sheet.Workbook;
                        // Named ranges are looked up on the view's sheet, with the hyphens in the
                        // view id turned into underscores: view id a-b gives AnaplanRowHeader_a_b.
                        // If any of the three ranges is missing, the view is skipped with an
                        // exception.
                        var rowKey = "AnaplanRowHeader_" + query.View.Id.Replace("-", "_");
                        var colKey = "AnaplanColHeader_" + query.View.Id.Replace("-", "_");
                        var descKey = "AnaplanDescription_" + query.View.Id.Replace("-", "_");
                        var headerRangeRows = workbook.Worksheets.GetRangeByName($"{sheet.Name}!{rowKey}");
                        var headerRangeCols = workbook.Worksheets.GetRangeByName($"{sheet.Name}!{colKey}");
                        var descRange = workbook.Worksheets.GetRangeByName($"{sheet.Name}!{descKey}");

                        if (headerRangeRows == null)
                        {
                            throw new Exception($"Missing required Anaplan Named Range {rowKey}");
                        }
                        if (headerRangeCols == null)
                        {
                            throw new Exception($"Missing required Anaplan Named Range {colKey}");
                        }
                        if (descRange == null)
                        {
                            throw new Exception($"Missing required Anaplan Named Range {descKey}");
                        }

                        // The description block needs three fixed lines (refresh time, model name,
                        // module name) plus one line per page dimension. Rows are inserted above
                        // its last row, and the range is re-read after each insert so its new size
                        // is seen. Example: two page dimensions need 5 rows, so a 3-row range gets
                        // two inserts.
                        var requiredRows = 3 + query.PagesAxis.Dimensions.Count;
                        while(descRange.RowCount < requiredRows)
                        {
                            sheet.Cells.InsertRow(descRange.FirstRow + descRange.RowCount - 1);
                            descRange = workbook.Worksheets.GetRangeByName($"{sheet.Name}!{descKey}");
                        }

                        descRange.GetCellOrNull(0, 0).Value = "Last Refresh: " + DateTime.Now.ToLongTimeString();
                        descRange.GetCellOrNull(1, 0).Value = query.View.ModelName;
                        descRange.GetCellOrNull(2, 0).Value = query.View.ModuleName;

                        var pageFilterDict = new Dictionary<string, string>();
                        var pageDimensionIds = new List<long>();
                        var pageMemberIds = new List<long>();
                        // Only the first member of each page selection is used, and FirstOrDefault
                        // yields 0 for an empty selection. An unknown member still joins the id
                        // lists, but it only writes a note into its description row and adds
                        // nothing to the filter dictionary.
                        for (var i = 0; i < query.PagesAxis.Dimensions.Count; i++)
                        {
                            var pageDimensionId = query.PagesAxis.Dimensions[i];
                            var pageMemberId = query.PagesAxis.Members[i].FirstOrDefault();

                            pageDimensionIds.Add(pageDimensionId);
                            pageMemberIds.Add(pageMemberId);
                            var pageOption = query.ModuleDataProvider.GetDimensionAndMember(pageMemberId);
                            var descCell = descRange.GetCellOrNull(3 + i, 0);
                            if (pageOption == null)
                            {
                                if (descCell != null)
                                {
                                    descCell.Value = $"Missing Member Id: {pageMemberId}";
                                }
                                continue;
                            }
                            pageFilterDict[pageOption.DimensionName] = pageOption.MemberName;
                            if (descCell != null)
                            {
                                descCell.Value = $"{pageOption.DimensionName} - {pageOption.MemberName}";
                            }
                        }

                        // Each row of the row-header range is read left to right. Every header
                        // cell whose CHOOSE formula yields a known member adds that member's
                        // dimension and member id, and overrides that dimension's name pair in a
                        // copy of the page filters.
                        for (var row = headerRangeRows.FirstRow; row < headerRangeRows.FirstRow + headerRangeRows.RowCount; row++)
                        {
                            var rowDimIds = new List<long>();
                            var rowMemberIds = new List<long>();

                            // The copy keeps one row's header names from leaking into the next
                            // row.
                            var rowFilterDict = pageFilterDict.ToDictionary(x => x.Key, x => x.Value);

                            //Load the ChooseFormula
                            for (var column = headerRangeRows.FirstColumn; column < headerRangeRows.FirstColumn + headerRangeRows.ColumnCount; column++)
                            {
                                var chooseFormula = sheet.Cells[row, column].Formula;
                                var memberId = ParseChooseFormula(chooseFormula);
                                if (memberId >= 0)
                                {
                                    var info = query.ModuleDataProvider.GetDimensionAndMember(memberId);
                                    if (info != null)
                                    {
                                        rowFilterDict[info.DimensionName] = info.MemberName;
                                        rowDimIds.Add(info.DimensionId);
                                        rowMemberIds.Add(info.MemberId);
                                    }
                                }
                            }

                            // Data cells lie at each header row's row and each column of the
                            // column-header range. For each column, columnInner steps down the
                            // header's rows and decodes them the same way the row headers were
                            // decoded.
                            for (var column = headerRangeCols.FirstColumn; column < headerRangeCols.FirstColumn + headerRangeCols.ColumnCount; column++)
                            {
                                var colDimIds = new List<long>();
                                var colMemberIds = new List<long>();

                                var colFilterDict = rowFilterDict.ToDictionary(x => x.Key, x => x.Value);

                                //Load the ChooseFormula
                                for (var columnInner = headerRangeCols.FirstRow; columnInner < headerRangeCols.FirstRow + headerRangeCols.RowCount; columnInner++)
                                {
                                    var chooseFormula = sheet.Cells[columnInner, column].Formula;
                                    var memberId = ParseChooseFormula(chooseFormula);
                                    if (memberId >= 0)
                                    {
                                        var info = query.ModuleDataProvider.GetDimensionAndMember(memberId);
                                        if (info != null)
                                        {
                                            colFilterDict[info.DimensionName] = info.MemberName;
                                            colDimIds.Add(info.DimensionId);
                                            colMemberIds.Add(info.MemberId);
                                        }
                                    }
                                }

                                // Ids are ordered page, then row, then column. Example: page [5],
                                // row [7], column [9] give memberIds [5, 7, 9]. A cell gets a
                                // value only when a TupleData entry has the key that MakeTupleKey
                                // builds from them.
                                var dimIds = pageDimensionIds.Concat(rowDimIds).Concat(colDimIds).ToList();
                                var memberIds = pageMemberIds.Concat(rowMemberIds).Concat(colMemberIds).ToList();

                                var cell = query.View.AnaplanWorksheet.Worksheet.Cells[row, column];
                                var key = AnaplanTuple.MakeTupleKey(memberIds);

                                // A linear search over every returned tuple, once per cell.
                                var resultValue = query.DataResult?.TupleData.FirstOrDefault(x => x.Key == key);

                                // There are three outcomes. A loaded result with a matching key
                                // gives its value. A loaded result with no match gives null, an
                                // empty cell and Hit false. No loaded result writes #VALUE!.
                                var cellValue = query.DataResult != null
                                    ? resultValue?.Value
                                    : "#VALUE!";
                                cell.Value = cellValue;

                                // Records where the cell is and what it addresses. The
                                // input-formula step below looks these tuples up by sheet name,
                                // row and column.
                                tupleList.Add(new AnaplanCellTuple(
                                    cell.Worksheet.Name,
                                    cell.Row,
                                    cell.Column,
                                    query.ModuleDataProvider.WorkspaceId,
                                    query.ModuleDataProvider.ModelId,
                                    query.ModuleDataProvider.ModuleId,
                                    dimIds,
                                    memberIds,
                                    cellValue));
                                // The log carries readable names: Tuple is the page, row and
                                // column filter dictionary for this cell, and Hit records whether
                                // a key matched.
                                logList.Add(new AnaplanTupleLogEntry
                                {
                                    Workspace = query.View.WorkSpaceName,
                                    Model = query.View.ModelName,
                                    Module = query.View.ModuleName,
                                    View = query.View.ViewName,
                                    Cell = cell,
                                    Tuple = colFilterDict,
                                    Value = cellValue,
                                    Hit = (resultValue != null)
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Values already written for this view stay in the sheet. Only the rest of
                        // this view is abandoned.
                        result.Exceptions.Add(new Exception($"Failed to distribute data on Sheet '{query.View.AnaplanWorksheet.Worksheet.Name}', View '${query.View.Id}'", ex));
                    }
                }

                //Custom Properties for Inputs
                var inputFormulas = _evaluatorService.Formulas.GetFormulas<ANAPLANINPUTFormula>().Where(x => x.IsSuccess).ToList();
                // Runs after distribution, so tupleList covers every filled cell. Formulas with
                // their own tuple are skipped. Each other formula's input cell has to be one of
                // the filled cells. It then gets a custom property named from its row and column,
                // for example ANAPLANINPUT_4_2, which holds the tuple's GetCustomPropValue.
                foreach (var formula in inputFormulas)
                {
                    try
                    {
                        if (formula.HasTupleInFormula) continue;
                        var tuple = tupleList.FirstOrDefault(x => x.SheetName == formula.Location.SheetName
                            && x.Row == formula.InputRow
                            && x.Column == formula.InputCol);
                        if (tuple == null)
                        {
                            throw new Exception($"ANAPLANInput formula does not point to an Anaplan Cell: Sheet '{formula.Location.SheetName}' Row {formula.InputRow}  Col {formula.InputCol}");
                        }
                        formula.Location.Worksheet.CustomProperties.Add($"ANAPLANINPUT_{formula.InputRow}_{formula.InputCol}", tuple.GetCustomPropValue());
                    }
                    catch (Exception ex)
                    {
                        result.Exceptions.Add(ex);
                        reportLogger.LogError(ex, "Anaplan Input Cell Error");
                    }
                }
                // The counters are set to the full total at the end, however many loads or views
                // failed.
                DataPointsTotal = totalDataPoints;
                DataPointsProcessed = totalDataPoints;
                if (logList.Any())
                {
                    // The extra report is produced only when at least one cell was logged.
                    result.AdditionalReportDetails = AnaplanTupleLogEntry.PrintReport(logList);
                }
            }
            catch (Exception e)
            {
                result.Exceptions.Add(e);
            }
            return Task.FromResult((IDatasourceCalculateResult)result);
        }

        /// <summary>
        /// Reads page overrides from custom properties named RWANAPLANFILTER_ followed by a
        /// dimension id, whose value is a member id. Example: RWANAPLANFILTER_12 with value 34
        /// gives Dimension 12, Member 34. A matching name that does not split into exactly two
        /// parts on underscores ends the whole loop. A non-numeric dimension id becomes 0, and a
        /// non-numeric value skips the property.
        /// </summary>
        private static List<FilterQueryItem> GetFilterOverrides(Worksheet sheet)
        {
            var list = new List<FilterQueryItem>();
            foreach (var cp in sheet.CustomProperties)
            {
                if (cp.Name.StartsWith("RWANAPLANFILTER_"))
                {
                    var parts = cp.Name.Split('_');
                    if (parts.Length != 2) break;
                    long.TryParse(parts[1], out var dimensionId);
                    if (long.TryParse(cp.Value, out var memberId))
                    {
                        list.Add(new FilterQueryItem() { Dimension = dimensionId, Member = memberId });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the second argument of the first CHOOSE( call as a member id, or -1 when there
        /// is none. The text is upper-cased, cut at the first closing parenthesis after CHOOSE(,
        /// and split on commas, so exactly three arguments are needed and quotes are stripped from
        /// the second. Example: =CHOOSE(1,"123",x) yields 123. Callers treat any negative result as
        /// no member.
        /// </summary>
        private long ParseChooseFormula(string formula)
        {
            //Clean it up and make sure it is a CHOOSE formula
            if (string.IsNullOrEmpty(formula)) return -1;
            var cleanFormula = formula.ToUpper();
            var chooseIdx = cleanFormula.IndexOf("CHOOSE(");
            if (chooseIdx == -1) return -1;
            chooseIdx += "CHOOSE(".Length;

            //Get index of closing paren
            var closeParenIdx = cleanFormula.IndexOf(")", chooseIdx);
            //Get the inner string and split on comma
            var segments = cleanFormula.Substring(chooseIdx, closeParenIdx - chooseIdx).Split(',');
            if (segments.Length != 3) return -1;
            if (!long.TryParse(segments[1].Replace("\"", ""), out var memberId))
            {
                return -1;
            }
            return memberId;
        }
    }

}
