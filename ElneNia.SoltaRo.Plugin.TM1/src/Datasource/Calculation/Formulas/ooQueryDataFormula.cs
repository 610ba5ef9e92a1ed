/*
 * Returns the second argument's text as the formula value. Parsing demands exactly two arguments
 * and throws on an Excel error or a missing value in either one.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Factories;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Exceptions;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;

internal class ooQueryDataFormula : BaseTypes.TM1FormulaRequest
{
    public override string FormulaNames => "OOQUERYDATA";
    public string DefaultDataValue { get; set; }
    public string VariableName { get; set; }

    public override void Evaluate()
    {
        SetValue(DefaultDataValue);
    }

    public override void ParseParameters(List<object> parameters)
    {
        // Both count checks throw, so any count other than two stops parsing with an exception.
        CheckForTooManyParametersAndThrowException(2, parameters.Count);
        CheckForTooFewParametersAndThrowException(2, parameters.Count);

        // Checks for Excel error in parameters. 
        CheckForExcelErrorAndThrowException("Variable Name", parameters[0]?.ToString());
        CheckForExcelErrorAndThrowException("Default Variable Value", parameters[1]?.ToString());
        // Verify not missing param
        CheckForMissingParamAndThrowException("Variable Name", parameters[0]);
        CheckForMissingParamAndThrowException("Default Variable Value", parameters[1]);


        VariableName = parameters[0]?.ToString();
        // Stored as text, so a numeric default such as 5 is returned as the string "5".
        DefaultDataValue = parameters[1]?.ToString();

    }
}
