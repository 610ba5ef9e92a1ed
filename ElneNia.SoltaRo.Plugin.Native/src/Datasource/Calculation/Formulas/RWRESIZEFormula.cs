/*
 * Implements the RWRESIZE sheet formula, which changes the number of rows or columns a range or
 * table has. ParseParameters resolves the target and the size, and may read an axis. Evaluate does
 * nothing, and the sheet is changed once in Process, which the host calls as a one-time step.
 * Growing inserts cells past the range's last row or column and fills them with copies of it;
 * shrinking deletes from that end. On success the formula cell shows an empty string, and any
 * exception becomes the formula's error.
 */
using Aspose.Cells;
using Aspose.Cells.Tables;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas.Types;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using System.Collections.Generic;
using System.Threading;
using Range = Aspose.Cells.Range;

namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas
{
    /// <summary>
    /// RWRESIZE(range,size[,axis])
    /// range - the range or table to resize
    /// size - the number of rows (or columns) the range should have
    /// axis - bool true => rows, false => columns; text "columns" => columns, any other text => rows
    /// Rows are added by copying the range's last row below it, so its formulas and formats carry
    /// on; surplus rows are deleted from the end of the range (with shift up/left).
    /// i.e. RWRESIZE(A5:D5,COUNTA(F:F))
    /// </summary>
    class RWRESIZEFormula : FormulaRequest, IOneTimeProcessFormula
    {
        public override string FormulaNames => "RWRESIZE";

        /// <summary>
        /// For a table this is its DataRange, so the resize counts only the table's data rows or
        /// columns.
        /// </summary>
        public Range TargetRange { get; set; }

        public int Size { get; set; }

        /// <summary>
        /// Rows unless a third parameter says otherwise.
        /// </summary>
        public RWResizeType ResizeType { get; set; } = RWResizeType.Rows;

        public override void ParseParameters(List<object> parameters)
        {
            // Accepts two or three parameters: range, size and an optional axis.
            if (parameters.Count > 3)
            {
                throw new TooManyParametersException(3);
            }

            if (parameters.Count < 2)
            {
                throw new TooFewParametersException(2);
            }

            // The first parameter may name a plain range or a table; whichever resolves becomes
            // the target.
            AsposeUtils.GetRangeOrListObject(
                Location.Worksheet,
                parameters[0]?.ToString(),
                ParameterObjects[0],
                out var range,
                out ListObject listObject);
            TargetRange = listObject != null ? listObject.DataRange : range;
            if (TargetRange == null)
            {
                throw new MissingParametersException("Range");
            }

            Size = ParseInt(parameters[1]);

            if (parameters.Count > 2)
            {
                // Text is compared in lower case, so "COLUMNS" gives Columns, and "rows" or any
                // other text gives Rows; a non-text value is read as a bool, where true gives Rows
                // and false gives Columns.
                ResizeType = parameters[2] is string axis
                    ? (axis.ToLower() == "columns" ? RWResizeType.Columns : RWResizeType.Rows)
                    : (ParseBool(parameters[2], true) ? RWResizeType.Rows : RWResizeType.Columns);
            }
        }

        /// <summary>
        /// Nothing is computed at evaluation; the sheet is changed only in Process.
        /// </summary>
        public override void Evaluate()
        {

        }

        public void Process(CancellationToken cancellationToken)
        {
            CancellationTokenUtils.CheckCancel(cancellationToken);

            // A parse error leaves the sheet untouched.
            if (IsError)
            {
                return;
            }

            try
            {
                var cells = TargetRange.Worksheet.Cells;
                if (ResizeType == RWResizeType.Columns)
                {
                    // E.g. B1:D1 has FirstColumn 1 and ColumnCount 3, so last is 3. Size 5 gives
                    // change 2: two columns go in at 4, and column 3 is copied into 4 and 5. Size
                    // 1 gives change -2, which deletes two columns from 2, leaving only B.
                    var last = TargetRange.FirstColumn + TargetRange.ColumnCount - 1;
                    var change = Size - TargetRange.ColumnCount;
                    if (change > 0)
                    {
                        // Inserting before copying shifts the cells past the range aside; copying
                        // alone would overwrite them.
                        cells.InsertColumns(last + 1, change, true);
                        for (var i = 1; i <= change; i++)
                        {
                            cells.CopyColumn(cells, last, last + i);
                        }
                    }
                    else if (change < 0)
                    {
                        cells.DeleteColumns(last + change + 1, -change, true);
                    }
                }
                else
                {
                    // E.g. A5:D5 has zero-based FirstRow 4 and RowCount 1, so last is 4. Size 3
                    // gives change 2: two rows go in at 5, and row 4 is copied into rows 5 and 6.
                    // Size 0 gives change -1, which deletes row 4 itself.
                    var last = TargetRange.FirstRow + TargetRange.RowCount - 1;
                    var change = Size - TargetRange.RowCount;
                    if (change > 0)
                    {
                        cells.InsertRows(last + 1, change, true);
                        for (var i = 1; i <= change; i++)
                        {
                            cells.CopyRow(cells, last, last + i);
                        }
                    }
                    else if (change < 0)
                    {
                        // Deletes the last -change rows of the range and shifts the rows below it
                        // up.
                        cells.DeleteRows(last + change + 1, -change, true);
                    }
                }

                // After a successful resize, the formula cell shows an empty string.
                SetValue(string.Empty);
            }
            catch (System.Exception ex)
            {
                // Exceptions from the cell operations become the formula's error instead of
                // propagating to the caller.
                SetError(ex);
            }
        }
    }
}
