/*
 * Implements the AIMODELEDEXPORT sheet formula, which copies modeled-sheet data from Adaptive into
 * the workbook. ParseParameters resolves the target as a list object or a plain range and reads
 * the version and sheet name. It also reads optional start and end periods, a pipe-separated list
 * of levels and two boolean flags, all by fixed position. Evaluate does nothing, and Process
 * awaits the export and writes the rows into whichever target was resolved. Process then shows an
 * empty value in the formula cell, or stores the formula's error if anything fails.
 */
using Aspose.Cells;
using Aspose.Cells.Tables;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Utils;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas
{
    public class AIMODELEDEXPORTFormula : FormulaRequest, IOneTimeProcessFormula
    {
        public override string FormulaNames => "AIMODELEDEXPORT";

        public AIMODELEDEXPORTFormula() { }

        public Aspose.Cells.Range TargetRange { get; set; }
        public ListObject TargetListObject { get; set; }
        public List<string> Levels { get; set; } = new List<string>();
        public string Version { get; set; }
        public string AdaptiveSheetName { get; set; }
        public string StartPeriod { get; set; }
        public string EndPeriod { get; set; }
        public bool IncludeDescendent { get; set; }
        public bool IsGlobal { get; set; }

        public override void ParseParameters(List<object> parameters)
        {
            if (parameters.Count < 2)
            {
                throw new Exceptions.TooFewParametersException(2);
            }

            AsposeUtils.GetRangeOrListObject(this.Location.Worksheet, parameters[0]?.ToString(), this.ParameterObjects[0], out var targetRange, out var listObject);
            // A list object takes precedence, and TargetRange then stays null, so Process writes
            // into the table.
            if (listObject != null)
            {
                this.TargetListObject = listObject;
            }
            else
            {
                this.TargetRange = targetRange;
            }

            this.Version = parameters[1].ToString();
            this.AdaptiveSheetName = parameters[2]?.ToString();
            // Optional arguments are read by position, so a later one such as the levels needs
            // placeholders for the periods before it.
            if (parameters.Count > 3)
            {
                this.StartPeriod = parameters[3]?.ToString();
            }
            if (parameters.Count > 4)
            {
                this.EndPeriod = parameters[4]?.ToString();
            }
            if (parameters.Count > 5)
            {
                // For example, "Level A|Level B" becomes two levels, and a null argument leaves an
                // empty list.
                this.Levels = parameters[5]?.ToString()?.Split('|')?.ToList() ?? new List<string>();
            }
            if (parameters.Count > 6)
            {
                // Each flag is passed through ParseBool with false as the fallback value.
                this.IncludeDescendent = ParseBool(parameters[6], false);
            }
            if (parameters.Count > 7)
            {
                this.IsGlobal = ParseBool(parameters[7], false);
            }
        }

        public override void Evaluate()
        {
            return;
        }

        public async Task Process(IAdaptiveAPI adaptiveApi, CancellationToken cancellationToken)
        {
            if (this.IsError)
            {
                return;
            }

            try
            {
                // Both targets being null means resolution found neither a list object nor a
                // range.
                if (this.TargetListObject == null && this.TargetRange == null)
                {
                    throw new Exception("Target Range or List object in AIMODELEDEXPORT is missing or invalid");
                }

                var dataTable = await adaptiveApi.ExportModelData(Version, AdaptiveSheetName, StartPeriod, EndPeriod, Levels, IncludeDescendent, IsGlobal, cancellationToken);

                // An export with no rows leaves the target's existing content untouched, but the
                // cell is still set to empty.
                if (dataTable.Rows.Count > 0)
                {
                    // Inserts data into the listobject
                    if (TargetListObject != null)
                    {
                        AsposeUtils.ImportDataTableIntoListObject(TargetListObject, dataTable);
                    }
                    // Inserts data into the sheet range
                    else if (TargetRange != null)
                    {
                        // The formula's own worksheet is passed here, not the target range's
                        // worksheet.
                        AsposeUtils.ImportDataTableIntoRange(this.Location.Worksheet, TargetRange, dataTable, true, false);
                    }
                }

                this.SetValue(string.Empty);
            }
            catch (Exception ex)
            {
                SetError(ex);
            }
        }
    }
}
