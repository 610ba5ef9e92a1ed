/*
 * Implements the AIEXTRACT sheet formula, which fills a worksheet range with a report fetched
 * through the Adaptive API. ParseParameters resolves the target range and the two referenced areas
 * that hold the tier and option formulas, and Evaluate does nothing. The work is done later in
 * Process, which receives the tier and option formulas parsed elsewhere in the workbook. Process
 * keeps only those whose cells lie inside the referenced areas and sorts the tiers into rows,
 * columns and filters. It then builds the request, awaits the API, writes the returned table at
 * the target and can bold the label rows and columns. Any failure is stored as the formula's error
 * instead of being thrown.
 */
using Aspose.Cells;
using Aspose.Cells.Tables;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Utils;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas
{
    public class AIEXTRACTFormula : FormulaRequest, IOneTimeProcessFormula
    {
        public override string FormulaNames => "AIEXTRACT";

        public Aspose.Cells.Range TargetRange { get; set; }
        public List<ReferredArea> TiersRange { get; set; }
        public List<ReferredArea> OptionsRange { get; set; }

        public override void ParseParameters(List<object> parameters)
        {
            if (parameters.Count < 3)
            {
                throw new Exceptions.TooFewParametersException(1);
            }

            // The text of the first parameter and its parsed object are resolved together; a
            // list-object result is discarded, so only a plain range can be the target.
            AsposeUtils.GetRangeOrListObject(this.Location.Worksheet, parameters[0]?.ToString(), this.ParameterObjects[0], out var targetRange, out _);
            this.TargetRange = targetRange;

            if (this.TargetRange == null)
            {
                throw new Exception("Target Range in AIREPORT is missing or invalid");
            }

            // The second and third parameters are flattened into area lists; Process later matches
            // formula cells against these areas.
            this.TiersRange = AsposeUtils.GetReferredAreasRecursive(this.ParameterObjects[1]);
            this.OptionsRange = AsposeUtils.GetReferredAreasRecursive(this.ParameterObjects[2]);
        }

        public override void Evaluate()
        {
            return;
        }

        public async Task Process(IAdaptiveAPI adaptiveApi, AdaptiveMetadata metadata, List<AITIERFormula> tierFormulas, List<AIOPTIONFormula> optionFormulas, CancellationToken cancellationToken)
        {
            // A formula that already failed during parsing keeps its existing error and makes no
            // API call.
            if (this.IsError)
            {
                return;
            }

            try
            {
                // Rows and columns are sorted by Order because tiers are added to the request in
                // list order, while filters keep the order in which their cells were found.
                var partsOfRange = this.GetFormulasFromRange(TiersRange, tierFormulas);
                var rows = partsOfRange.Where(x => x.Axis == AxisTypeEnum.Rows).OrderBy(x => x.Order).ToList();
                var columns = partsOfRange.Where(x => x.Axis == AxisTypeEnum.Columns).OrderBy(x => x.Order).ToList();
                var filters = partsOfRange.Where(x => x.Axis == AxisTypeEnum.Filters).ToList();
                var options = this.GetFormulasFromRange(OptionsRange, optionFormulas);

                if (this.TargetRange == null)
                {
                    throw new Exception("Target Range in AIREPORT is missing or invalid");
                }
                if (!rows.Any())
                {
                    throw new Exception("AIREPORT has no rows");
                }
                if (!columns.Any())
                {
                    throw new Exception("AIREPORT has no columns");
                }

                // The option names are lower-cased before comparison, so any casing in the sheet
                // matches, and a missing autoformat option counts as true.
                var autoFormat = options.FirstOrDefault(x => x.Name.ToLower() == "autoformat")?.BoolValue ?? true;

                // With no options given, SuppressZeroes is 2 and SuppressRollups is true, which is
                // sent as 1.
                var rawReport = new Services.API.CustomReportValues.Request.AIReport(metadata)
                {
                    SuppressZeroes = GetOptionOrDefault(options, "suppresszeros", 2),
                    SuppressRollups = GetOptionOrDefault(options, "suppressrollups", true) ? 1 : 0
                };
                rawReport.AddRow(rows.Select(x => x.CreateTier(metadata)).ToList());
                rawReport.AddCol(columns.Select(x => x.CreateTier(metadata)).ToList());
                rawReport.AddFilter(filters.Select(x => x.CreateTier(metadata)).ToList());

                var response = await adaptiveApi.GetAIReport(rawReport, cancellationToken);

                var dataTable = response.GetReportDataTable(metadata);

                AsposeUtils.ImportDataTableIntoRange(this.TargetRange.Worksheet, this.TargetRange, dataTable, false, true);

                if (autoFormat)
                {
                    var rowLabelStyle = this.TargetRange.Worksheet.Workbook.CreateStyle();
                    rowLabelStyle.Font.IsBold = true;
                    rowLabelStyle.Number = 49;

                    // The flag limits ApplyStyle to bold and number format, so other formatting on
                    // those rows and columns is kept.
                    var styleFlag = new StyleFlag() { FontBold = true, NumberFormat = true };

                    // The style covers whole worksheet columns, not just the target. For example,
                    // FirstColumn 2 with two row-label columns styles columns 2 and 3.
                    for (var i = TargetRange.FirstColumn; i < TargetRange.FirstColumn + response.Output.Report.NumColumnsOfRowLabels; i++)
                    {
                        TargetRange.Worksheet.Cells.Columns[i].ApplyStyle(rowLabelStyle, styleFlag);
                    }
                    for (var i = TargetRange.FirstRow; i < TargetRange.FirstRow + response.Output.Report.NumRowsOfColumnLabels; i++)
                    {
                        TargetRange.Worksheet.Cells.Rows[i].ApplyStyle(rowLabelStyle, styleFlag);
                    }

                    // For example, FirstColumn 2, two label columns and five data columns autofit
                    // columns 2 through 9.
                    TargetRange.Worksheet.AutoFitColumns(TargetRange.FirstColumn, TargetRange.FirstColumn + response.Output.Report.NumColumnsOfRowLabels + response.Output.Report.NumberOfDataColumns);
                }

                // On success the formula cell shows an empty value, because the report itself
                // lives in the target range.
                this.SetValue(string.Empty);
            }
            catch (Exception ex)
            {
                SetError(ex);
            }
        }

        /// <summary>
        /// Returns the default only when no option with that name exists.
        /// </summary>
        private static int GetOptionOrDefault(List<AIOPTIONFormula> options, string name, int defaultValue)
        {
            return options.FirstOrDefault(x => x.Name.ToLower() == name)?.IntValue ?? defaultValue;
        }

        private static bool GetOptionOrDefault(List<AIOPTIONFormula> options, string name, bool defaultValue)
        {
            return options.FirstOrDefault(x => x.Name.ToLower() == name)?.BoolValue ?? defaultValue;
        }

        /// <summary>
        /// Every cell of every area is visited row by row, bounds inclusive, and the first formula
        /// on the same sheet, row and column is kept. The result follows area order, then row-major
        /// order, and overlapping areas add the same formula twice. Each cell scans the whole
        /// formula list.
        /// </summary>
        private List<T> GetFormulasFromRange<T>(List<ReferredArea> areas, List<T> tierFormulas) where T : FormulaRequest
        {
            var result = new List<T>();
            foreach (var area in areas)
            {
                for (var row = area.StartRow; row <= area.EndRow; row++)
                {
                    for (var col = area.StartColumn; col <= area.EndColumn; col++)
                    {
                        var tierFormula = tierFormulas.FirstOrDefault(x => x.Location.SheetName == area.SheetName && x.Location.RowNumber == row && x.Location.ColNumber == col);
                        if (tierFormula != null)
                        {
                            result.Add(tierFormula);
                        }
                    }
                }

            }

            return result;
        }
    }
}
