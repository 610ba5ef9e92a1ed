/*
 * Intercepts built-in HYPERLINK calls during Aspose.Cells formula calculation and sets the result
 * to a two-item list of label then link, leaving every other function untouched.
 */
using System;
using System.Collections.Generic;
using Aspose.Cells;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Excel;

public class HyperLinkOverrideEngine : AbstractCalculationEngine
{
    public override bool ProcessBuiltInFunctions
    {
        get { return true; }
    }

    public override void Calculate(CalculationData data)
    {
        string fnName = data.FunctionName.ToUpper();
        if ("HYPERLINK".Equals(fnName))
        {
            if (data.ParamCount < 1)
            {
                return;
            }

            string link = data.GetParamValue(0).ToString();
            // With exactly two arguments the label is the second one; otherwise the link doubles
            // as its label, so HYPERLINK("x") yields ["x", "x"].
            int paramIndex = data.ParamCount == 2 ? 1 : 0;
            string label = data.GetParamValue(paramIndex).ToString();
            data.CalculatedValue = new List<string> { label, link };
        }
    }
}
