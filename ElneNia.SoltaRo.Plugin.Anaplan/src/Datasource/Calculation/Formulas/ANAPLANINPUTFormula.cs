/*
 * Implements the ANAPLANINPUT function, which marks a cell as an Anaplan input rather than
 * computing a result. ParseParameters records the referenced cell's position and current value and
 * keeps any further arguments as strings. In write-back mode it also loads that cell's tuple from
 * a worksheet custom property. Evaluate sets an empty string as the result.
 */
using Aspose.Cells;
using Aspose.Cells.Properties;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.CalcService;
using System;
using System.Collections.Generic;
using System.Linq;


namespace ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.Formulas;

public class ANAPLANINPUTFormula : FormulaRequest
{
    public override string FormulaNames => "ANAPLANINPUT";
    public int InputRow { get; set; }
    public int InputCol { get; set; }
    public List<string> Args { get; set; } = new();
    public object InputValue { get; set; }
    public bool HasTupleInFormula { get; set; }
    public AnaplanCellTuple InputTuple { get; set; }
    public ANAPLANINPUTFormula()
    {
        IsInputFormula = true;
    }
    
    public override void ParseParameters(List<object> parameters)
    {
        if (parameters.Count < 1)
        {
            throw new TooFewParametersException(1);
        }
        
        // The type check reads ParameterObjects, not the parameters list; only a reference is
        // accepted, and for a multi-cell range just its top-left cell is used.
        if (ParameterObjects[0] is not ReferredArea firstParameter)
        {
            throw new Exception("Input cell is not a cell reference");
        }

        InputRow = firstParameter.StartRow;
        InputCol = firstParameter.StartColumn;
        InputValue = firstParameter.GetValue(0, 0);

        if (parameters.Count >= 2)
        {
            Args = parameters.Skip(1).Select(x => x.ToString()).ToList();
            HasTupleInFormula = true;
        }
        
        if (EvaluatorService.WriteBackMode)
        {
            // The key embeds the referenced cell's row and column, so each input cell has its own
            // stored tuple.
            var customProperty = Location.Worksheet.CustomProperties[$"ANAPLANINPUT_{InputRow}_{InputCol}"];
            if (customProperty is null)
            {
                throw new Exception($"Missing tuple for input cell Row {InputRow} Col {InputCol}");
            }
            InputTuple = AnaplanCellTuple.ParseVectorKey(customProperty.Value);
            
        }  
    }
    
    public override void Evaluate()
    {
        SetValue(string.Empty);
        return;
    }
}
