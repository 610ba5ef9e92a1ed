using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Factories;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;

/// <summary>
/// Always evaluates to false; no parameters are read or validated.
/// </summary>
internal class OOCELLCHANGEDFormula : TM1FormulaRequest
{
    public override string FormulaNames => "OOCELLCHANGED";

    public override void Evaluate()
    {
        SetValue(false);
    }

    public override void ParseParameters(List<object> parameters)
    {
        //Do Nothing, method is optional for changing how the formula is parsed. However in this case the TM1FormulaRequest is returning a static new formula in the way its being processed.
    }
}
