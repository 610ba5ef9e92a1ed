/*
 * Implements RW_CHECK, which ties a validation result and message to a target cell and evaluates
 * to whether the validation passed.
 */
using System;
using System.Collections.Generic;
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Calculation.Formulas;

public class RWDVALIDATEFormula : FormulaRequest
{
    public override string FormulaNames => "RW_CHECK";
    
    public string CellName { get; set; }
    public string TargetSheet { get; set; }
    public int TargetRow { get; set; }
    public int TargetCol { get; set; }
    
    public bool ValidationPassed { get; set; }
    public string ValidationMessage { get; set; }

    public RWDVALIDATEFormula() { }

    /// <summary>
    /// The target must come from ParameterObjects as a ReferredArea, otherwise parsing throws.
    /// CellName is sheet-qualified, e.g. sheet Data, row 2, column 0 gives 'Data'!A3. The second
    /// argument goes through ParseBool with false as default, and the third is the message, which
    /// may be null.
    /// </summary>
    public override void ParseParameters(List<object> parameters)
    {
        if (parameters.Count < 3) throw new TooFewParametersException(3);

        var cell = ParameterObjects[0] as ReferredArea;
        if (cell == null) throw new Exception("Target cell is not a cell reference");
        TargetSheet = cell.SheetName;
        TargetRow = cell.StartRow;
        TargetCol = cell.StartColumn;
        CellName = $"'{TargetSheet}'!{CellsHelper.CellIndexToName(TargetRow, TargetCol)}";

        ValidationPassed = ParseBool(parameters[1], false);
        ValidationMessage = parameters[2]?.ToString();
    }

    /// <summary>
    /// Only the flag is returned; the message and target stay in the properties for whoever reads
    /// them.
    /// </summary>
    public override void Evaluate()
    {
        SetValue(ValidationPassed);
    }
}
