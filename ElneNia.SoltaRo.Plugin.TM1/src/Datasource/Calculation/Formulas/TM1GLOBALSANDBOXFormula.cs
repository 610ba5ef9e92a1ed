/*
 * Evaluation always ends in an error stating that TM1GLOBALSANDBOX is not supported; no server is
 * contacted and no value is set.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;

internal class TM1GLOBALSANDBOXFormula : ServerFormula
{
    public override string FormulaNames => "TM1GLOBALSANDBOX";

    public override void Evaluate()
    {
        this.SetError(new Exception("TM1GLOBALSANDBOX formula not supported"));
    }
}
