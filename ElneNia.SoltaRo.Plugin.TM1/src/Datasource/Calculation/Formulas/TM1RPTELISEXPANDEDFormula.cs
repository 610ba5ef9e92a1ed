using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;

/// <summary>
/// Always returns false, whatever its parameters are.
/// </summary>
internal class TM1RPTELISEXPANDEDFormula : Tm1RptElementElementFormula
{
    public override string FormulaNames => "TM1RPTELISEXPANDED";
    public override void Evaluate()
    {
        //Always false? Doesn't work with other formulas- should be hiding its own answer
        //There is no way to get MMT View properties via REST API? Or IBM's XL API?
        SetValue(false);
    }
}
