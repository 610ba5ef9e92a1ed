/*
 * Base for TM1 formulas whose first argument must reference a TM1RPTROW cell and whose second
 * argument is an element name. ParseParameters takes the element text from the raw parameter list
 * and the row range from ParameterObjects. It throws when fewer than two parameters are given or
 * the first is not a referred area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Plugin.API.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Helpers;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.TM1.REST.Server.Helpers;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;

abstract class Tm1RptElementElementFormula : TM1FormulaRequest
{
    public ReferredArea RptRowRange { get; set; }
    public string Element { get; set; }

    public override void ParseParameters(List<object> parameters)
    {
        if (parameters.Count < 2)
        {
            throw new MissingParametersException("RptRow, Element");
        }

        // A null second parameter leaves Element null, which is then checked only under the
        // condition below.
        Element = parameters[1]?.ToString();
        // The range comes from ParameterObjects, not from parameters, because the area reference
        // is kept there as a ReferredArea.
        if (ParameterObjects[0] is ReferredArea)
        {
            RptRowRange = ParameterObjects[0] as ReferredArea;
        }

        if (RptRowRange == null)
        {
            throw new MissingParametersException("Element1 must reference a TM1RPTROW");
        }
        // The element string is validated only when the top-left cell of the referenced row holds
        // non-empty text. An empty row cell skips CheckValidStrings entirely.
        if (!string.IsNullOrEmpty(RptRowRange.GetValue(0, 0)?.ToString()))
        {
            CheckValidStrings("Element2", Element);
        }
    }
}
