/*
 * Holds the settings of a TM1RPTROW report row, plus per-row data that TM1RPTELLEV reads.
 * ParseParameters splits the Server:Dimension argument and reads the optional subset, element-list
 * range, alias, expand-above flag, MDX, indentation and drilling flag. It then sets exactly one
 * source mode. Evaluate does not build the row itself: it sets a placeholder value, clears
 * Processed and, in one case, swaps in an element list.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Models;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.SoltaRo.Plugin.TM1.TM1Plugin.Diagnostics;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;
public class TM1RPTROWFormula : TM1FormulaRequest, IHaveServer
{
    public override string FormulaNames { get { return "TM1RPTROW"; } }
    public string? ViewID { get; set; }
    public string? Dimension { get; set; }
    public string? Server { get; set; }
    public string? Subset { get; set; }
    public List<string>? ElementList { get; set; }
    public string? Alias { get; set; }
    public bool ExpandAbove { get; set; }
    public string? MDXStatement { get; set; }
    public int Indentations { get; set; }
    public bool ConsolidationDrilling { get; set; }

    public bool UseDimension { get; set; }
    public bool UseMDX { get; set; }
    public bool UseSubset { get; set; }
    public bool UseElementList { get; set; }

    public List<int>? DisplayInfos { get; set; } //Caching for the TM1RPTELLEV

    public List<string>? ResponseMUNs {get; set;} // Response from rest results

    public override void Evaluate()
    {
        SetValue("#VALUE!");
        Processed = false;
        var server = GetServerForFormula();

        GetElementListForExpandAboveMdx(server);
    }

    public override void ParseParameters(List<object> parameters)
    {
        // At least the view and Server:Dimension arguments are required. Unlike TM1ELLIST, no
        // upper limit on the argument count is checked.
        if (parameters.Count < 2)
        {
            throw new ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions.MissingParametersException("ReportView, Dimension, Subset, SubsetElements, Alias, ExpandAbove, MDXStatement, Indentations, ConsolidationDrilling");
        }

        ViewID = parameters[0]?.ToString();

        // param 2 contains the <server>:<dimension> info
        var dimServer = Tm1FormulaUtils.ParseServerItem(parameters[1]?.ToString());

        Server = dimServer.Server;
        Dimension = dimServer.Item;

        CheckValidStrings(nameof(ViewID), ViewID);
        CheckValidStrings(nameof(Server), Server);
        CheckValidStrings(nameof(Dimension), Dimension);

        if (parameters.Count >= 3)
            Subset = parameters[2]?.ToString();

        if (parameters.Count >= 4)
        {
            //NOTE: if param 4 is not empty, we check element list first
            //Empty reference is skipped and next param is checked to see if its in error
            if (!string.IsNullOrEmpty(parameters[3]?.ToString()))
            {
                // The range the fourth argument refers to is read from ParameterObjects[3], so the
                // list holds the values of the referenced cells.
                var elementList = AsposeUtils.GetCellRangeValue(ParameterObjects[3], Location.Workbook);

                ElementList = elementList.ToList();
            }
        }

        if (parameters.Count >= 5)
        {
            Alias = parameters[4]?.ToString();
        }

        if (parameters.Count >= 6)
        {
            ExpandAbove = ParseBool(parameters[5]);
        }

        if (parameters.Count >= 7)
        {
            MDXStatement = parameters[6]?.ToString();
        }

        Indentations = 1;
        // Indentations defaults to 1 and keeps any parsed integer, negatives included. Text that
        // does not parse leaves 1 without an error.
        if (parameters.Count >= 8 && parameters[7] != null && int.TryParse(parameters[7].ToString(), out var indentations))
        {
            Indentations = indentations;
        }

        // Drilling defaults to on and is turned off only by a ninth argument that ParseBool reads
        // as false.
        ConsolidationDrilling = true;
        if (parameters.Count >= 9)
        {
            ConsolidationDrilling = ParseBool(parameters[8]);
        }

        // Precedence here is a non-empty element list, then MDX, then subset, then the whole
        // dimension. So a row with both a list and MDX uses the list, while TM1ELLIST checks MDX
        // first.
        if (ElementList != null && ElementList.Count > 0)
        {
            UseElementList = true;
        }
        else if (!string.IsNullOrEmpty(MDXStatement))
        {
            UseMDX = true;
        }
        else if (!string.IsNullOrEmpty(Subset))
        {
            UseSubset = true;
        }
        else
        {
            UseDimension = true;
        }
    }

    /// <summary>
    /// Acts only in MDX mode with ExpandAbove on, and only when the server lacks expand-above MDX
    /// support. It then resolves MDXStatement to element names and stores them in ElementList;
    /// UseMDX stays set and UseElementList is unchanged. A null result becomes an empty list, and a
    /// failed query adds a warning wrapping InvalidSubsetException.
    /// </summary>
    private void GetElementListForExpandAboveMdx(ITM1ProviderRw tm1Connector)
    {
        // only add it to the element list if it is not supported instead of doing the regex call to detect properties
        if (ExpandAbove && UseMDX && !tm1Connector.IsExpandAboveMdxSupported())
        {
            /*not currently supported*/
            //Using the server instead of passing it in from SoltaRo
            try
            {
                var subset = tm1Connector.GetSubsetElementNamesByMdx(Dimension!, MDXStatement!, null, true);
                ElementList = subset?.ToList() ?? new List<string>(0);
            }
            catch (Exception ex)
            {
                AddWarningAndStopEvaluation(new InvalidSubsetException(
                    Dimension!,
                    MDXStatement!,
                    ex));
            }
        }
    }
}
