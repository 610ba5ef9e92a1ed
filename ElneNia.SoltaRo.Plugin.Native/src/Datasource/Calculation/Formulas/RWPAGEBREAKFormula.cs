using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas.Types;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using System.Collections.Generic;
using System.Threading;

namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas
{
    /// <summary>
    /// RWPAGEBREAK(break[,direction][,position])
    /// break 0/false = no page break, 1/true = page break (typically a cell the author controls)
    /// direction - bool true => horizontal (between rows), false => vertical (between columns); text "vertical" => vertical, any other text => horizontal
    /// position - bool true => before, false => after the formula's row or column; text "after" => after, any other text => before
    ///
    /// Examples in cells:
    /// =RWPAGEBREAK(1) ...page break above this row
    /// =RWPAGEBREAK($B$2,"vertical","after") ...page break right of this column when B2 is set
    /// </summary>
    class RWPAGEBREAKFormula : FormulaRequest, IOneTimeProcessFormula
    {
        public override string FormulaNames => "RWPAGEBREAK";

        public bool InsertBreak { get; set; }

        public RWPageBreakMode Mode { get; set; } = RWPageBreakMode.Horizontal;

        public RWPageBreakPosition Position { get; set; } = RWPageBreakPosition.Before;

        public override void ParseParameters(List<object> parameters)
        {
            if (parameters.Count > 3)
            {
                throw new TooManyParametersException(3);
            }

            if (parameters.Count > 0)
            {
                InsertBreak = ParseBool(parameters[0], false);
            }

            if (parameters.Count > 1)
            {
                Mode = parameters[1] is string mode
                    ? (mode.ToLower() == "vertical" ? RWPageBreakMode.Vertical : RWPageBreakMode.Horizontal)
                    : (ParseBool(parameters[1], true) ? RWPageBreakMode.Horizontal : RWPageBreakMode.Vertical);
            }

            if (parameters.Count > 2)
            {
                Position = parameters[2] is string position
                    ? (position.ToLower() == "after" ? RWPageBreakPosition.After : RWPageBreakPosition.Before)
                    : (ParseBool(parameters[2], true) ? RWPageBreakPosition.Before : RWPageBreakPosition.After);
            }
        }

        public override void Evaluate()
        {

        }

        /// <summary>
        /// Runs once, after zero suppression and sorting, so the break lands where the formula's
        /// cell ends up.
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
                var offset = Position == RWPageBreakPosition.After ? 1 : 0;
                if (InsertBreak && Mode == RWPageBreakMode.Horizontal)
                {
                    Location.Worksheet.HorizontalPageBreaks.Add(Location.RowNumber + offset);
                }
                else if (InsertBreak && Mode == RWPageBreakMode.Vertical)
                {
                    Location.Worksheet.VerticalPageBreaks.Add(Location.ColNumber + offset);
                }

                SetValue(string.Empty);
            }
            catch (System.Exception ex)
            {
                SetError(ex);
            }
        }
    }
}
