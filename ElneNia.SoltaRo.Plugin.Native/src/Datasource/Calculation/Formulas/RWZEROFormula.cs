using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas.Types;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using System.Collections.Generic;
using System.Threading;

namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas
{
    /// <summary>
    /// RWZERO(suppress[,row or column axis][,suppression mode])
    /// suppress 0/false = do not suppress, 1/true = suppress (typically this parameter would be a value in a cell that the author could set)
    /// axis - bool true => rows, false => columns; text "columns" => columns, any other text => rows (determines whether we're hiding/deleting the full row or column)
    /// suppression mode - bool false => hide, true => delete (with shift up/left); text "hide" => hide, any other text => delete
    /// 
    /// Examples in cells:
    /// =RWZERO($G$33) ...just pass in a (author controlled) cell that will or will not suppress and delete the row
    /// =RWZERO(1,"rows","hide") ...suppress and hide row
    /// =RWZERO(1,"columns") ...this might get used in a header range (suppress and delete column)
    /// =RWZERO($B$13,TRUE,FALSE) ...hide the row
    /// </summary>
    class RWZEROFormula : FormulaRequest, IOneTimeProcessFormula
    {
        /// <summary>
        /// Both function names map to this one formula.
        /// </summary>
        public override string FormulaNames => "RWZERO;RWSUPPRESS";

        public bool Suppress { get; set; }

        public RWZeroSuppressionType SuppressionType { get; set; } = RWZeroSuppressionType.Rows;

        public RWZeroSuppressionMode SuppressionMode { get; set; } = RWZeroSuppressionMode.Delete;

        public bool DidDelete { get; private set; } = false;

        /// <summary>
        /// Any argument left out keeps its default: no suppression, rows, delete.
        /// </summary>
        public override void ParseParameters(List<object> parameters)
        {
            if (parameters.Count > 3)
            {
                throw new TooManyParametersException(3);
            }

            if (parameters.Count > 0)
            {
                Suppress = ParseBool(parameters[0], false);
            }

            if (parameters.Count > 1)
            {
                // A boolean axis is read first. If the argument is text, the check below overrides
                // it: only "columns", in any letter case, selects columns.
                SuppressionType = ParseBool(parameters[1], false)
                    ? RWZeroSuppressionType.Rows
                    : RWZeroSuppressionType.Columns;
            } 
            
            if (parameters.Count > 1 && parameters[1] is string)
            {
                SuppressionType = parameters[1]?.ToString().ToLower() == "columns"
                    ? RWZeroSuppressionType.Columns
                    : RWZeroSuppressionType.Rows;
            }

            if (parameters.Count > 2)
            {
                // Mode follows the same pattern. Boolean true means delete. For text, only "hide"
                // means hide, and any other text means delete.
                SuppressionMode = ParseBool(parameters[2], false)
                    ? RWZeroSuppressionMode.Delete
                    : RWZeroSuppressionMode.Hide;
            } 
            
            if (parameters.Count > 2 && parameters[2] is string)
            {
                SuppressionMode = parameters[2]?.ToString().ToLower() == "hide"
                    ? RWZeroSuppressionMode.Hide
                    : RWZeroSuppressionMode.Delete;
            }
        }

        public override void Evaluate()
        {
            
        }

        /// <summary>
        /// Acts on the row or column holding the formula cell itself. The caller processes these
        /// formulas from bottom to top and from right to left, so deleting one does not shift the
        /// cells of formulas still waiting.
        /// </summary>
        public void Process(CancellationToken cancellationToken)
        {
            CancellationTokenUtils.CheckCancel(cancellationToken);

            if (IsError)
            {
                return;
            }

            try
            {
                if (Suppress && SuppressionType == RWZeroSuppressionType.Rows)
                {
                    if (SuppressionMode == RWZeroSuppressionMode.Delete)
                    {
                        Location.Worksheet.Cells.DeleteRows(Location.RowNumber, 1, true);
                    }
                    else
                    {
                        Location.Worksheet.Cells.HideRow(Location.RowNumber);
                    }
                }
                else if (Suppress && SuppressionType == RWZeroSuppressionType.Columns)
                {
                    if (SuppressionMode == RWZeroSuppressionMode.Delete)
                    {
                        Location.Worksheet.Cells.DeleteColumn(Location.ColNumber, true);
                    }
                    else
                    {
                        Location.Worksheet.Cells.HideColumn(Location.ColNumber);
                    }
                }

                // This counts as a deletion even when the axis chose nothing to act on. It is only
                // true when suppression is on and the mode is delete.
                DidDelete = Suppress && SuppressionMode == RWZeroSuppressionMode.Delete;

                SetValue(string.Empty);
            }
            catch (System.Exception ex)
            {
                SetError(ex);
            }
        }
    }
}
