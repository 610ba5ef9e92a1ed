/*
 * Covers each name in the semicolon-separated FormulaNames list. ParseParameters ignores the
 * arguments, and Evaluate always sets a FunctionNotSupportedException built from FunctionName.
 * None of these functions ever yields a value or contacts a server.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;

internal class TM1UNSUPPORTEDFormula : TM1FormulaRequest
{
    public override string FormulaNames
        => "TM1INFO;ELEMENTFIRST;TM1GLOBALSANDBOX;DBSA;OOCUBERIGHTS;OODIMENSIONRIGHTS;OOELEMENTRIGHTS;OOPAGELIST;OOPROCESSBUTTON";

    //TM1INFO($Constant,$ServerInfo)
    //ELEMENTFIRST
    //TM1GLOBALSANDBOX
    //DBSA
    //OOCUBERIGHTS($OOServer,$Cube,Value)
    //OODIMENSIONRIGHTS($OOServer,$Dimension,Value)
    //OOELEMENTRIGHTS($OOServer,$Dimension,$Element,Value)
    //OOPAGELIST
    //OOPROCESSBUTTON($Process, $Desc, $Server)

    public TM1UNSUPPORTEDFormula() { }

    public override void ParseParameters(List<object> parameters) { }

    public override void Evaluate()
    {
        SetError(new FunctionNotSupportedException(FunctionName));
    }
}
