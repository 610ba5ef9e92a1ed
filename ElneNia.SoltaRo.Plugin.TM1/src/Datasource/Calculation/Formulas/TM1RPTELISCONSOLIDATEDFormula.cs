using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;

/// <summary>
/// Reads the dimension from the TM1RPTROW that owns the named range given as its parameter. It
/// answers true for consolidated elements and for names that resolve as subsets.
/// </summary>
internal class TM1RPTELISCONSOLIDATEDFormula : Tm1RptElementElementFormula, IKnowAGuyWithAServer, IVolatileFormula
{
    //This formula is calculated with some help from the TM1RPTROW- So the TM1RPTROW's MUN will be in the drilled and under
    public override string FormulaNames => "TM1RPTELISCONSOLIDATED";

    public override void Evaluate()
    {
        var calcService = DatasourceCalculationServices.OfType<TM1CalculationService>().First();
        // Before the active forms pass it returns false, and it is not counted as a formula.
        IncludeInFormulaCount = calcService.ActiveFormsProcessed;
#pragma warning disable PUB0001
        if (!calcService.ActiveFormsProcessed)
        {
            SetValue(false);
            return;
        }
#pragma warning restore PUB0001
        
        //Find the TM1RPTROW formula that is granted the honor and privilege of holding the MUN
        var rptRowFormula = GetRptRowForArea(RptRowRange);
        //The NamedRange param of the TM1RPTELE
        if (rptRowFormula is null)
            return;
        
        if (rptRowFormula.IsError)
        {
            SetError(new Exception("RPTROW formula is in error"));
            return;
        }

        if (string.IsNullOrEmpty(Element))
        {
            SetValue(false);
            return;
        }


        // An Excel #VALUE! arriving as the element text is reported as an invalid element, not
        // looked up.
        if (Element == "#VALUE!")
        {
            SetError(new InvalidElementException(rptRowFormula.Dimension, Element!));
            return;
        }
        
        var server = GetServerForFormula();

        // Set calc mode server setting
        var calcModeEnabled = server.StoredConnection.GetMetadataProperty(TM1StoredConnection.PACalcMode, true);
        
        bool isElementCalculated = false;
        // Numeric is the starting value, so only a found Consolidated type or a subset match gives
        // true.
        var element = ElementType.Numeric;
        // at evaluation doing this call may incur unnecessary rest calls
        try
        {
            element = server.GetElementByName(rptRowFormula.Dimension, Element!).Type;
        }
        catch (InvalidElementException iee)
        {
            try
            {
                // A name that is not an element but matches a subset counts as calculated, so the
                // result is true.
                var subsetResult = server.GetSubsetInfo(rptRowFormula.Dimension, Element!, calcModeEnabled);
                isElementCalculated = true;
                // no need to query the alias subset
            }
            catch //do not handle invalid subset, since Element it is likely a valid element if its catched (I think)
            {
                // If the subset lookup fails too, the original invalid-element error is rethrown
                // instead of the subset error.
                throw iee;
            }
        }

        SetValue(element == ElementType.Consolidated || isElementCalculated);
    }

    /// <summary>
    /// Lets the server be found through the owning TM1RPTROW, since this formula carries no server
    /// parameter.
    /// </summary>
    public string? GetServerName(IFormulaRequest formula)
    {
        if (formula is not Tm1RptElementElementFormula tm1RptElementElementFormula)
            return null;
        
        var rptRowFormula = GetRptRowForArea(tm1RptElementElementFormula.RptRowRange);
        return rptRowFormula?.Server;
    }
}
