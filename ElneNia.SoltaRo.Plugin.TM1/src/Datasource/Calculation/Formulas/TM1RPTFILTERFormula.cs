/*
 * Turns TM1RPTFILTER arguments into an MDX expression that orders and/or limits a set around a
 * placeholder token. ParseParameters validates the filter function, maps sort-order aliases, wraps
 * the tuple in parentheses and assembles the MDX. Evaluate relies on that MDX being set and
 * returns it with the %EMBEDMDX% token removed.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;
public class TM1RPTFILTERFormula : TM1FormulaRequest
{
    public const string EMBEDMDX = "%EMBEDMDX%";
    public override string FormulaNames { get { return "TM1RPTFILTER"; } }
    public string? MDX { get; set; }
    public string? SortOrder { get; set; }
    public string? FilterValue { get; set; }
    public string? FilterFunction { get; set; }
    public string? Tuple { get; set; }
        
    public string? ViewID { get; set; }
    public override void Evaluate()
    {
        // Example: with no filter, sort "desc" and tuple ([Version].[Actual]), MDX is
        // Order(Distinct({ %EMBEDMDX% }), ([Version].[Actual]), BDESC). The value returned is
        // Order(Distinct({  }), ([Version].[Actual]), BDESC).
        SetValue(MDX!.Replace(EMBEDMDX,""));
    }

    public override void ParseParameters(List<object> parameters)
    {
        if (parameters.Count < 5)
        {
            throw new ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions.MissingParametersException("ViewID, Tuple, FilterFunction, FilterValue, SortOrder");
        }

        ViewID = parameters[0]?.ToString();
        Tuple = parameters[1]?.ToString() ?? string.Empty;
        // Upper-casing makes the filter check case-insensitive, so "TopCount" passes as TOPCOUNT.
        // Sort order is lower-cased for the mapping below.
        FilterFunction = parameters[2]?.ToString()?.ToUpper() ?? string.Empty;
        FilterValue = parameters[3]?.ToString() ?? "0";
        SortOrder = parameters[4]?.ToString()?.ToLower() ?? string.Empty;
        
        //Sanity checks, mostly sanitizing the SortOrders
        //Yuck - the FilterFunction condition uses TOPCOUNT, BOTTOMCOUNT, TOPPERCENT... one or none
        if ( FilterFunction != "TOPCOUNT" && FilterFunction != "BOTTOMCOUNT" &&
             FilterFunction != "TOPPERCENT" && FilterFunction != "BOTTOMPERCENT" &&
             FilterFunction != "TOPSUM" && FilterFunction != "BOTTOMSUM" &&
             FilterFunction != string.Empty )
        {
            // Any non-empty filter name outside the six count, percent and sum variants is
            // rejected here.
            throw new ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions.MissingParametersException("FilterFunction");
        }
        
        //The SortOrder condition uses a bunch of options, we will normalize to ASC/DESC/BASC/BDESC
        if ( SortOrder == "asc" || SortOrder == "basc")
        {
            // Mapping: asc and basc become BASC, desc and bdesc become BDESC, nbasc becomes ASC
            // and nbdesc becomes DESC. Any other text stays as given, lower-cased.
            SortOrder = "BASC";
        }
        
        if ( SortOrder == "desc" || SortOrder == "bdesc")
        {
            SortOrder = "BDESC";
        }
        
        if ( SortOrder == "nbasc" )
        {
            SortOrder = "ASC";
        }
        
        if ( SortOrder == "nbdesc" )
        {
            SortOrder = "DESC";
        }
        
        //Tuple is a COMMA-SEPARATED list of elements that repsresent members in each dimension, wrapped in parentheses
        CheckValidStrings(nameof(Tuple), Tuple);
        // Parentheses are added only where missing, so [Version].[Actual] becomes
        // ([Version].[Actual]) and an already wrapped tuple is unchanged.
        if (!Tuple.StartsWith("("))
        {
            Tuple = "(" + Tuple;
        }
        if (!Tuple.EndsWith(")"))
        {
            Tuple += ")";
        }
        
        //Need a viewname - not being used anywhere
        CheckValidStrings(nameof(ViewID), ViewID);
        
        string distinct = "Distinct({ %EMBEDMDX% })";

        MDX = "";
        
        // The four conditions are exclusive, so exactly one assignment applies. With neither sort
        // nor filter, MDX stays empty.
        if ( SortOrder == string.Empty && FilterFunction == string.Empty )
        {
            MDX = "";
        }
        
        if ( SortOrder != string.Empty && FilterFunction == string.Empty )
        {
            MDX = $"Order({distinct}, {Tuple}, {SortOrder})";
        }
        
        if ( SortOrder == string.Empty && FilterFunction != string.Empty )
        {
            MDX = $"{FilterFunction}({distinct}, {FilterValue}, {Tuple})";
        }
        
        if ( SortOrder != string.Empty && FilterFunction != string.Empty )
        {
            // Example: TOPCOUNT with value 10 and BDESC gives Order(TOPCOUNT(Distinct({ %EMBEDMDX%
            // }), 10, tuple), tuple, BDESC).
            MDX = $"Order({FilterFunction}({distinct}, {FilterValue}, {Tuple}), {Tuple}, {SortOrder})";
        }
        
        
    }
}
