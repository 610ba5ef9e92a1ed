/*
 * Evaluates a spill formula that lists a dimension's elements as one vertical column.
 * ParseParameters must run first. It splits the Server:Dimension argument, reads the optional
 * subset, element-list range, alias, expand-above flag, MDX and indent settings, and picks exactly
 * one source mode. Evaluate turns that mode into an MDX set and asks the server for the set's axis
 * tuples. It then writes each tuple's first member as a display name, prefixed by an indent that
 * grows with the member's display level.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Models;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.Metadata.Model;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.SoltaRo.Plugin.TM1.TM1Plugin.Diagnostics;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;
/// <summary>
/// Spill formula that returns the dimension's elements as one vertical column, each name (or its
/// value of the Alias given) prefixed with DisplayLevel times IndentRate copies of IndentCharacters.
/// </summary>
internal class TM1ELLISTFormula : TM1FormulaRequest, IHaveServer, ISpillFormula
{
    public TM1ELLISTFormula()
    {
        DefaultValue = string.Empty;
    }
    public override string FormulaNames => "TM1ELLIST";

    
    public string Dimension
    {
        get;
        set;
    }

    public string Server
    {
        get;
        set;
    }

    public string? Subset
    {
        get;
        private set;
    }


    /// <summary>
    /// Filled from the cells the third argument refers to, or from an MDX query by
    /// GetElementListForExpandAboveMdx; only a non-empty list turns on element-list mode.
    /// </summary>
    public List<string>? ElementList
    {
        get;
        set;
    }

    public string? Alias
    {
        get;
        private set;
    }

    public bool ExpandAbove
    {
        get;
        private set;
    }

    public string? MdxOverride
    {
        get;
        private set;
    }

    public int IndentRate { get; set; }

    public string? IndentCharacters { get; set; }

    public bool UseMdx { get; set; }
    
    public bool UseSubset { get; set; }
    
    public bool UseElementList  { get; set; }

    /// <summary>
    /// The set follows a fixed precedence. mdx starts as MdxOverride, and subset or element-list
    /// mode overwrite it. ParseParameters sets only one mode flag, so only one source wins.
    /// </summary>
    public override void Evaluate()
    {
        //TM1ELLalways evaluates to actual value regardless of entire sheet being processed or not according to pa team
        
        var server = GetServerForFormula();

        // Set calc mode server setting
        var calcMode = server.StoredConnection.GetMetadataProperty(TM1StoredConnection.PACalcMode, true);

        if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(server, Dimension))
            return;

        // GetElement throws if invalid element, so need to get subset first and then the element list
        var mdx = MdxOverride;

        if (UseSubset)
        {
            if (!string.IsNullOrWhiteSpace(Subset))
            {
                try
                {
                    var subsetInfo = server.GetSubsetInfo(Dimension, Subset, calcMode);
                    // The subset type returned by the server decides the third argument, e.g.
                    // dimension Region with the public subset Europe gives
                    // TM1SubsetToSet([Region].[Region],'Europe', 'public').
                    mdx = $"TM1SubsetToSet([{Dimension}].[{Dimension}],'{Subset}', '{(subsetInfo.Type == ElneNia.TM1.REST.Server.SubsetType.Private?"private":"public")}')";
                }
                catch (Exception exception)
                {
                    ThrowExceptionForCheckMethod(exception);
                    return;
                }
            }
            else
            {
                mdx = $"TM1SubsetAll([{Dimension}].[{Dimension}])";
            }
        }
        
        if (UseElementList)
        {
            // The null-forgiving access relies on UseElementList being set only when ElementList
            // holds at least one entry.
            var mdxElements = new List<string>(ElementList!.Count);
            foreach (var element in ElementList)
            {
                try
                {
                    //check if element exists
                    var elementInfo = server.GetElementByName(Dimension, element);
                    // The MDX uses the name the server returns, not the typed text. Names the
                    // lookup rejects are dropped, so a list where none resolve yields the empty
                    // set {}.
                    mdxElements.Add($"[{Dimension}].[{Dimension}].[{elementInfo.Name}]");
                }
                catch
                {
                    /*skip if element does not exist*/
                }
            }

            mdx = "{" + string.Join(",", mdxElements) + "}";
        }

        var result = server.GetAxisTuplesForMdxSubset(mdx, Dimension, ExpandAbove);
        
        List<string> atVal = new (result.TupleCount);
        foreach (var tuple in result.Tuples)
        {
            var tupleMember = tuple.Members.FirstOrDefault();
            // Tuples without members are skipped, so the column can be shorter than TupleCount.
            if (tupleMember == null) continue;

            ElementInfo elInfo = tupleMember.GetElementInfoFromTupleMember(null, null, ExpandAbove, Alias);

            // align with PA
            var indents = IndentRate > 0 ? string.Concat(Enumerable.Repeat(IndentCharacters, elInfo.DisplayLevel * IndentRate)) : "";
            // The indent is DisplayLevel × IndentRate copies of IndentCharacters. Level 2, rate 1
            // and a single space give two spaces; level 1, rate 2 and "--" give "----"; rate 0
            // gives no prefix.
            atVal.Add(indents + elInfo.DisplayName);
        }
            
        // Each name becomes a one-cell row, giving an N×1 array that spills downward.
        var arrVal = atVal.Select(e => new object[] { e }).ToArray();

        SetValue(arrVal);
    }

    /// <summary>
    /// Acts only in MDX mode with ExpandAbove on, and only when the server reports no expand-above
    /// MDX support. It then resolves MdxOverride to element names and stores them in ElementList,
    /// using an empty list for a null result. A failing query adds a warning wrapping
    /// InvalidSubsetException.
    /// </summary>
    private void GetElementListForExpandAboveMdx(ITM1ProviderRw tm1Connector)
    {
        if (ExpandAbove && UseMdx && !tm1Connector.IsExpandAboveMdxSupported())
        {/*not currently supported*/
            try
            {
                var subset = tm1Connector.GetSubsetElementNamesByMdx(Dimension, MdxOverride!, null, true);
                ElementList = subset?.ToList() ?? new List<string>(0);
            }
            catch (Exception ex)
            {
                // warning is issued
                AddWarningAndStopEvaluation(new InvalidSubsetException(Dimension, MdxOverride!, ex));
            }
        }
    }

    /// <summary>
    /// Accepts 1 to 8 arguments and rejects other counts with the missing or too-many parameter
    /// exceptions. A later argument is read only when the list reaches it, so omitted ones keep
    /// their defaults.
    /// </summary>
    public override void ParseParameters(List<object> parameters)
    {
        // Param #1: Server:Dimension
        // Param #2: Subset (optional)
        // Param #3: Element list (optional)
        // Param #4: Alias (optional)
        // Param #5: Expand above value (optional)
        // Param #6: MDX (optional)
        // Param #7: Indent rate (optional)
        // Param #8: Character to use when indenting (optional)
        // The returned value is always vertical

        const int maxParameters = 8;

        if (parameters.Count < 1)
            throw new ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions.MissingParametersException("Dimension, Subset, ElementList, Alias, ExpandAbove, MDXStatement, IndentRate, IndentCharacter");

        if (parameters.Count > maxParameters)
            throw new ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions.TooManyParametersException(maxParameters);

        //Server:Dimension
        var dimServer = Tm1FormulaUtils.ParseServerItem(parameters[0]?.ToString());
        Server = dimServer.Server;
        Dimension = dimServer.Item;

        CheckForExcelErrorAndThrowException("Server:Dimension", parameters[0]?.ToString());
        CheckValidStrings(nameof(Server), Server);
        CheckValidStrings(nameof(Dimension), Dimension);

        if (parameters.Count >= 2)
        {
            Subset = parameters[1]?.ToString();
        }
        
        if (parameters.Count >= 3)
        {
            //NOTE: if param 3 is not empty, we check element list first
            if (!string.IsNullOrEmpty(parameters[2]?.ToString()))
            {
                // Reads the cells of the range the third argument refers to through
                // ParameterObjects[2], not the single evaluated value in parameters[2].
                var elementList = AsposeUtils.GetCellRangeValue(ParameterObjects[2], Location.Workbook);

                ElementList = elementList.ToList();
            }
        }

        if (parameters.Count >= 4)
        {
            Alias = parameters[3]?.ToString();
        }

        if (parameters.Count >= 5)
        {
            ExpandAbove = ParseBool(parameters[4]);
        }

        if (parameters.Count >= 6)
        {
            MdxOverride = parameters[5]?.ToString();
        }

        IndentRate = 1;
        if (parameters.Count >= 7 && parameters[6] != null)
        {
            if (int.TryParse(parameters[6].ToString(), out var rate))
            {
                // Example: "3" gives 3 and "-2" gives 0. A value that does not parse as an integer
                // goes to the invalid-index check instead.
                IndentRate = rate >= 0 ? rate : 0;
            }
            else
            {
                CheckForInvalidIndexParamAndThrowException(nameof(IndentRate), parameters[6]);
            }
        }

        IndentCharacters = " ";
        if (parameters.Count >= 8)
        {
            // A null eighth argument falls back to one space, but an empty string is kept and
            // gives no visible indent.
            IndentCharacters = parameters[7]?.ToString() ?? " ";
        }


        //set mode
        if (!string.IsNullOrEmpty(MdxOverride))
        {
            // Mode precedence is MDX, then a non-empty element list, then subset. Only subset mode
            // also checks Subset for a spreadsheet error value.
            UseMdx = true;}
        else if (ElementList is {Count: > 0})
        {
            UseElementList = true;}
        else
        {
            UseSubset = true;
            CheckForExcelErrorAndThrowException(nameof(Subset), Subset);
        }
        
        

        CheckForMissingParamAndThrowException(nameof(Dimension), Dimension, false); // dimesion
        CheckForMissingParamAndThrowException(nameof(Server), Server, false); // server
    }
}
