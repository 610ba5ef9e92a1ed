using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;

/// <summary>
/// Returns the level of the row it sits beside, taken from the DisplayInfos its TM1RPTROW caches.
/// </summary>
internal class TM1RPTELLEVFormula : Tm1RptElementElementFormula, IVolatileFormula
{
    //This formula is calculated with some help from the TM1RPTROW
    public override string FormulaNames => "TM1RPTELLEV";

    public override void Evaluate()
    {
        var calcService = DatasourceCalculationServices.OfType<TM1CalculationService>().First();
        // Before the active forms pass it returns 0, and it is not counted as a formula.
        IncludeInFormulaCount = calcService.ActiveFormsProcessed;

#pragma warning disable PUB0001
        if ( !calcService.ActiveFormsProcessed )
        {
            SetValue(0);
            return;
        }
#pragma warning restore PUB0001
        
        //Find the TM1RPTROW formula that is granted the honor and privilege of holding our mysterious MUN
        var rptRowFormula = GetRptRowForArea(RptRowRange);
        //The NamedRange param of the TM1RPTELE
        if (rptRowFormula is null)
            return;
        
        //So the TM1RPTELLEV's Row number minus the TM1RPTROW's row number will determine which MUN to take from
        //the TM1RPTROW as the value for the TM1RPTELLEV; a value of -1 gives 0
        var displacement = Location.RowNumber - rptRowFormula.Location.RowNumber;
        
        // In case we aren't in referencing range
        if (rptRowFormula.DisplayInfos is null)
            throw new Exception("TM1RPTELLEV not valid - DisplayInfos is null");

        // Rows above the TM1RPTROW or past its cached entries throw.
        if (displacement < 0 || displacement >= rptRowFormula.DisplayInfos.Count)
            throw new Exception(
                $"TM1RPTELLEV at row {Location.RowNumber} is not in range of RPTROW at row {rptRowFormula.Location.RowNumber}. DisplayInfo Count {rptRowFormula.DisplayInfos.Count}");
        

        //MUNs read from REST come as signed ints
        var munFromRow = rptRowFormula.DisplayInfos[displacement];

        if ( munFromRow == -1 )
        {
            SetValue(0);
            return;
        }
        
        // BitConverter follows the machine byte order, so on little-endian hosts byte 0 is the low
        // 8 bits. Example: 0x00010203 gives 3.
        var bytes = BitConverter.GetBytes(munFromRow);
        
        //Just take the first byte - since only addressing a 256 level
        var result = (int)bytes[0];

        SetValue(result);
    }
}
