/*
 * Evaluates to Dimension and Element joined as [Dimension].[Element]; for example Region and North
 * give [Region].[North].
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;

internal class TM1RPTTITLEFormula : ServerDimensionElementFormula
{
    public override string FormulaNames => "TM1RPTTITLE";

    public override void Evaluate()
    {
        SetValue($"[{Dimension}].[{Element}]");
    }
}
