/*
 * ParseParameters stores nothing and Evaluate always returns false under the name
 * TM1RPTELISEXPANDED, so the result never depends on the arguments.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;

internal class TM1RPTISEXPANDEDFormula : TM1FormulaRequest
{
    
    public override string FormulaNames => "TM1RPTELISEXPANDED";
    public override void ParseParameters(List<object> parameters)
    {
        
    }

    public override void Evaluate()
    {
        SetValue(false);
    }
}
