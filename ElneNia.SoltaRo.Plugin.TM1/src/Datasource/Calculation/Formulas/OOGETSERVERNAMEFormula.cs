/*
 * Returns the name of the server the formula resolves to, and accepts no arguments.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Factories;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;

internal class OOGETSERVERNAMEFormula : ServerFormula
{
    public override string FormulaNames => "OOGETSERVERNAME";

    public override void Evaluate()
    {
        // Check for Parameters
        CheckForTooManyParametersAndThrowException(0, ParameterValues?.Count ?? 0);

        // Retrieves connection name                 
        var TM1 = GetServerForFormula();
        // Yields null when no server is resolved.
        SetValue(TM1?.ServerName);
    }
}
