/*
 * Evaluates to an empty string after checking the parameter count against a limit of zero,
 * counting a null parameter list as zero.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;
internal class TM1PRIMARYDBNAMEFormula : NotRequiredServerFormula
{
    public override string FormulaNames => "TM1PRIMARYDBNAME";

    public override void Evaluate()
    {
        CheckForTooManyParametersAndThrowException(0, ParameterValues?.Count ?? 0);
        var input = "";
        SetValue(input);
    }
}
