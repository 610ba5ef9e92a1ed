/*
 * Implements RWSORT. ParseParameters resolves the first argument to either a table (ListObject) or
 * a plain range, then reads up to three key and direction pairs. Process runs once, configures a
 * sorter, sorts the data, and then repairs references to cells that moved. A table is sorted
 * through its own AutoFilter sorter. A plain range uses the workbook's DataSorter, whose returned
 * row mapping drives either the tracking-sheet fixup or the RWNR_ named-range fixup, depending on
 * EnabledTrackingSheetFlag. Any exception is recorded with SetError; success sets an empty value.
 */
using Aspose.Cells;
using Aspose.Cells.Tables;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Range = Aspose.Cells.Range;

namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas
{
    /// <summary>
    /// RWSORT(range,key1[,ascending1][,key2,ascending2][,key3,ascending3])
    /// i.e. RWSORT(A1:D10,1,false,4,true)
    /// </summary>
    class RWSORTFormula : FormulaRequest, IOneTimeProcessFormula
    {
        public override string FormulaNames => "RWSORT";

        public bool Ascending1 { get; set; }
        public int Key1 { get; set; }
        public bool Ascending2 { get; set; }
        public int Key2 { get; set; }
        public bool Ascending3 { get; set; }
        public int Key3 { get; set; }

        public Range TargetRange { get; set; }
        public ListObject TargetListObject { get; set; }

        public override void ParseParameters(List<object> parameters)
        {
            // Defaults are reset on every parse, so a key of 0 means "unused" and omitted
            // directions sort ascending.
            Key1 = 0;
            Key2 = 0;
            Key3 = 0;
            Ascending1 = true;
            Ascending2 = true;
            Ascending3 = true;
            // Seven is the range plus three key/direction pairs.
            if (parameters.Count > 7)
            {
                throw new TooManyParametersException(7);
            }

            if (parameters.Count < 1)
            {
                throw new MissingParametersException("SortRange");
            }

            // Both the argument's text and its parameter object are passed. A non-null listObject
            // means the argument named a table rather than a plain range.
            AsposeUtils.GetRangeOrListObject(
                Location.Worksheet, 
                parameters[0]?.ToString(), 
                ParameterObjects[0], 
                out var range, 
                out var listObject);
            if (listObject != null)
            {
                TargetListObject = listObject;
                TargetRange = TargetListObject.DataRange;
            }
            else
            {
                TargetListObject = null;
                TargetRange = range;
            }

            if (parameters.Count > 1)
            {
                // Keys are 1-based column offsets within the sort range, not sheet column numbers.
                Key1 = ParseInt(parameters[1]);
            }

            if (parameters.Count > 2)
            {
                // A direction argument that cannot be read as a boolean falls back to false, which
                // means descending.
                Ascending1 = ParseBool(parameters[2], false);
            }

            if (parameters.Count > 3)
            {
                Key2 = ParseInt(parameters[3]);
            }

            if (parameters.Count > 4)
            {
                Ascending2 = ParseBool(parameters[4], false);
            }

            if (parameters.Count > 5)
            {
                Key3 = ParseInt(parameters[5]);
            }

            if (parameters.Count > 6)
            {
                Ascending3 = ParseBool(parameters[6], false);
            }
        }

        public override void Evaluate()
        {

        }

        public void Process(CancellationToken cancellationToken)
        {
            CancellationTokenUtils.CheckCancel(cancellationToken);

            // An instance whose parsing failed is skipped here, leaving its error in place.
            if (IsError)
            {
                return;
            }

            try
            {
                var sorter = (TargetListObject != null)
                    ? TargetListObject.AutoFilter.Sorter
                    : Location.Workbook.DataSorter;
                // col1 sits one column left of the range, so adding a 1-based key yields a
                // zero-based sheet column. For example, for A1:D10, FirstColumn 0 gives col1 = -1,
                // and key 4 maps to column 3 (D).
                var col1 = ((TargetListObject != null) 
                    ? TargetListObject.DataRange.FirstColumn 
                    : TargetRange.FirstColumn) - 1;
                // The workbook DataSorter is shared by every plain-range RWSORT, so clearing it
                // keeps keys from an earlier sort from leaking into this one.
                sorter.Clear();
                // A key of 0 or below sets nothing, so a bare RWSORT(range) configures no sort
                // key.
                if (Key1 > 0)
                {
                    sorter.Order1 = Ascending1 ? SortOrder.Ascending : SortOrder.Descending;
                    sorter.Key1 = col1 + Key1;
                }

                if (Key2 > 0)
                {
                    sorter.Order2 = Ascending2 ? SortOrder.Ascending : SortOrder.Descending;
                    sorter.Key2 = col1 + Key2;
                }

                if (Key3 > 0)
                {
                    sorter.Order3 = Ascending3 ? SortOrder.Ascending : SortOrder.Descending;
                    sorter.Key3 = col1 + Key3;
                }

                if (TargetListObject != null)
                {
                    //Just sorting the target list object takes care of all tracking sheet adjustments (Aspose does the work)
                    TargetListObject.AutoFilter.Sorter.Sort();
                }
                else if (TargetRange != null)
                {
                    // The end bounds are inclusive. For example, FirstRow 0 with RowCount 10 gives
                    // EndRow 9.
                    var cellArea = new CellArea
                    {
                        StartRow = TargetRange.FirstRow,
                        StartColumn = TargetRange.FirstColumn,
                        EndRow = TargetRange.FirstRow + TargetRange.RowCount - 1,
                        EndColumn = TargetRange.FirstColumn + TargetRange.ColumnCount - 1,
                    };
                    var sortResult = sorter.Sort(Location.Worksheet.Cells, cellArea); //this thing doesn't do lists :(
                    // The code treats sortResult[i] as the original row index of the row now at
                    // StartRow + i. That mapping drives both fixups.
                    if (sortResult != null)
                    {
                        if (EvaluatorService.EnabledTrackingSheetFlag)
                        {
                            FixupTrackingSheet(sortResult, cellArea);
                        }
                        else
                        {
                            FixupTrackingNamedRanges(sortResult, cellArea);
                        }
                    }
                }

                SetValue(string.Empty);
            }
            catch (System.Exception ex)
            {
                SetError(ex);
            }
        }

        /// <summary>
        /// Re-points RWNR_ named ranges whose top-left cell was a formula that moved. For each
        /// sorted row position, c1 is the cell's new address and c2 is its old one. For example,
        /// with sort[2] = 7 in A1:D10, a formula that moved from A8 to A3 makes the name keyed
        /// "Sheet!A8" refer to ='Sheet'!A3. The map is built once before the loop, so every lookup
        /// uses addresses taken from names as they stood when the sort finished.
        /// </summary>
        private void FixupTrackingNamedRanges(int[] sort, CellArea cellArea)
        {
            var nameMap = CreateNamedRangeMap(Location.Worksheet.Workbook);
            for (var i = 0; i < sort.Length; i++)
            {
                var r1 = cellArea.StartRow + i;
                var r2 = sort[i];
                for (var col = cellArea.StartColumn; col <= cellArea.EndColumn; col++)
                {
                    var c1 = TargetRange.Worksheet.Cells[r1, col];
                    var c2 = TargetRange.Worksheet.Cells[r2, col];
                    // Cell names are addresses, so they differ whenever the row moved.
                    if (c1.IsFormula && c1.Name != c2.Name) //moved and contained a named formula
                    {
                        var name = c2.Name;
                        var key = TargetRange.Worksheet.Name + "!" + name;
                        if (nameMap.TryGetValue(key, out Name n))
                        {
                            n.RefersTo = "='" + TargetRange.Worksheet.Name + "'!" + c1.Name;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites tracking-sheet cells that depended on a moved formula so that they point to its
        /// new address. Rewrites are collected first and applied after the loop. That way,
        /// dependents found for later rows are computed from formulas that have not yet been
        /// rewritten. If one tracking cell is found more than once, the last assignment wins.
        /// </summary>
        private void FixupTrackingSheet(int[] sort, CellArea cellArea)
        {
            var fixup = new Dictionary<Cell, string>();
            for (var i = 0; i < sort.Length; i++)
            {
                var r1 = cellArea.StartRow + i;
                var r2 = sort[i];
                for (var col = cellArea.StartColumn; col <= cellArea.EndColumn; col++)
                {
                    var c1 = TargetRange.Worksheet.Cells[r1, col];
                    var c2 = TargetRange.Worksheet.Cells[r2, col];
                    if (c1.IsFormula && c1.Name != c2.Name) //moved and contained a named formula
                    {
                        var name = "'" + c1.Worksheet.Name + "'!" + c1.Name;
                        var dependents = c2.GetDependents(true)
                            .Where(x => x.Worksheet.Name == "RW_TRACKING_SHEET_P01135809")
                            .ToList();
                        foreach (var cell in dependents)
                        {
                            fixup[cell] = name;
                        }
                    }
                }
            }

            foreach (var kv in fixup)
            {
                // Each tracking cell gets a bare reference formula with add-in checking and
                // parsing turned off.
                kv.Key.SetFormula("=" + kv.Value, new FormulaParseOptions
                {
                    CheckAddIn = false,
                    Parse = false
                }, null);
            }
        }

        /// <summary>
        /// Maps "SheetName!Address" of the top-left cell of each RWNR_ name to that name. If two
        /// names share a top-left cell, the later one replaces the earlier in the map.
        /// </summary>
        private Dictionary<string, Name> CreateNamedRangeMap(Workbook workbook)
        {
            var map = new Dictionary<string, Name>();
            foreach (var n in workbook.Worksheets.Names)
            {
                if (n.Text.StartsWith("RWNR_")) //only track our named ranges
                {
                    Range r = n.GetRange();
                    if (r != null)
                    {
                        var topLeft = r.GetCellOrNull(0, 0);
                        var name = topLeft?.Name;
                        map[r.Worksheet.Name + "!" + name] = n;
                    }
                }
            }
            return map;
        }
    }
}
