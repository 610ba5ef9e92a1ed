/*
 * Turns an active form's formulas into MDX queries. The inputs are a view formula, row formulas
 * that sit on one row, an optional filter and DBR formulas. Callers construct the form, run
 * CheckStructureValid and CheckMetadataIsValid, then ask for GetLayoutQuery or
 * GetRowsAxisQueriesForDisplayInfo. Whenever a title, row element or pivot element names a subset,
 * GetElementOrSubsetReference registers a calculated member for it and records the
 * subset-to-member mapping. That shared state is never cleared, so each later query carries every
 * WITH member registered so far, and each returned mapping covers all of them.
 */
using ElneNia.SoltaRo.Plugin.TM1.Services.API;using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;using System.Text;using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Models;using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Template;using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;using ElneNia.Toolkit.Utils;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.ActiveForms;

/// <summary>
/// Holds one form's formulas and the subset members generated while building its queries.
/// </summary>
public class ActiveForm
{
    /// <summary>
    /// Both the outer dictionary and every inner dictionary use this comparer, since the inner ones
    /// are created from the outer one's Comparer.
    /// </summary>
    private readonly CaseAndSpaceInsensitiveComparer _comparer = new();
    private ActiveForm()
    {
        // Shared by the public constructor through this(), so the subset state exists before any
        // query is built.
        _subsetRollupReferences = new Dictionary<string, Dictionary<string, string>>(_comparer);
        _withMemberDefinitions = new List<string>();
    }

    public ActiveForm(TM1RPTVIEWFormula view, List<TM1RPTROWFormula> rows, TM1RPTFILTERFormula filter, List<DBRFormula> dbrwFormulas, bool needsDisplayInfo) : this()
    {
        View = view;
        // Ordering by column makes the crossjoin follow the sheet left to right: rows in columns C
        // and A join as A * C.
        RptRows.AddRange(rows.OrderBy(x => x.Location.ColNumber));
        Filter = filter;
        NeedsDisplayInfo = needsDisplayInfo;
        // An empty row list yields -1, which CheckStructureValid then rejects as a missing
        // TM1RPTROW.
        RowNumber = rows.FirstOrDefault()?.Location.RowNumber ?? -1;
        RptCols.AddRange(dbrwFormulas);
    }

    public List<TM1RPTROWFormula> RptRows { get; } = new();
    public List<DBRFormula> RptCols { get; } = new();
    /// <summary>
    /// Maps a dimension name to a map from subset name to the generated member name that stands in
    /// for it.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> _subsetRollupReferences;
    /// <summary>
    /// One "member ... as aggregate(...)" definition per distinct dimension and subset pair, in
    /// registration order.
    /// </summary>
    private List<string> _withMemberDefinitions;

    public List<PostProcessingIndentationFormat> IndentationFormats { get; set; } = new();
    public List<PostProcessingDrillIndicatorFormat> DrillIndicatorFormats { get; set; } = new();

    public int RowNumber { get; }

    public TM1RPTVIEWFormula View { get; }

    public TM1RPTFILTERFormula Filter { get; }
    public bool NeedsDisplayInfo { get; }

    /// <summary>
    /// Checks run in order and the first failure throws: view, filter (which is optional), rows
    /// present, rows valid, DBR formulas present, then a shared row.
    /// </summary>
    public void CheckStructureValid()
    {

        if (View == null || View.IsError)
        {
            throw new Exception("Invalid TM1RPTVIEW formula");
        }

        if (Filter != null && Filter.IsError)
        {
            throw new Exception("Invalid TM1RPTFILTER formula");
        }

        if (View == null || RptRows.Count == 0)
        {
            throw new Exception("Missing TM1RPTROW formula");

        }

        if (RptRows.Any(x => x.IsError))
        {
            throw new Exception("Invalid TM1RPTROW formula");
        }

        if (RptCols == null || RptCols.Count == 0)
        {
            throw new Exception("Missing DBR or DBRW formula for Active Form");
        }

        // For rows whose row numbers are 5, 5 and 6, the third one fails this comparison and the
        // method throws.
        var rowNumber = RptRows.First().Location.RowNumber;

        if (RptRows.Any(x => x.Location.RowNumber != rowNumber))
        {
            throw new Exception("TM1RPTROW formulas must be on the same row");
        }
    }

    /// <summary>
    /// Each title may name either an element or a subset. Row subsets are checked only for rows
    /// that use a subset.
    /// </summary>
    public void CheckMetadataIsValid(ITM1ProviderRw restWrapper)
    {
        foreach (var t in View.Titles)
        {
            bool isSubset = ElementIsSubset(restWrapper, t.Dimension, t.Element);
            // When the title is already known to be a subset, the element lookup is skipped.
            bool elementExists = isSubset || ElementExists(restWrapper, t.Dimension, t.Element);

            if (!(isSubset || elementExists))
            {
                throw new Exception(
                    $"The referenced title dimension element/subset does not exist: {t.FullyQualifiedElement}.");
            }
        }

        foreach (var r in RptRows.Where(r=>r.UseSubset))
        {
            // The unbracketed name from GetUnbracketedName is used for both the subset lookup and
            // the error message.
            var dim = Tm1FormulaUtils.GetUnbracketedName(r.Dimension);
            if (!SubsetExists(restWrapper, dim, r.Subset))
            {
                throw new Exception($"The referenced row subset does not exist: [{dim}].[{r.Subset}].");
            }
        }
    }

    private string GetRowQuery(ITM1ProviderRw restWrapper)
    {
        // Each row's set is crossjoined, so rows A and B give "A * B". The filter's MDX then
        // receives that expression in place of %EMBEDMDX%.
        var toCross = RptRows.Select(x => GetMdxRowStatementForCellset(restWrapper, x)).ToList();
        var query = string.Join(" * ", toCross);
        if (Filter != null)
        {
            query = Filter.MDX.Replace("%EMBEDMDX%", query);
        }
        return query;
    }

    private string GetWhereClause(ITM1ProviderRw restWrapper)
    {
        // Each title becomes one member reference, possibly a generated subset member. For
        // example, Version=Actual and Region=North give "WHERE (
        // [Version].[Actual],[Region].[North] )".
        List<string> titleElements = new List<string>(View.Titles.Count);

        foreach (var t in View.Titles)
        {
            titleElements.Add(GetElementOrSubsetReference(restWrapper, t.Dimension, t.Element));
        }

        var titles = string.Join(",", titleElements);

        // With no titles, the joined string is empty and no WHERE clause is emitted.
        return !titles.Any()
            ? ""
            : "WHERE ( " + titles + " )";
    }

    public List<ActiveFormRptRowQuery> GetRowsAxisQueriesForDisplayInfo(ITM1ProviderRw restWrapper)
    {
        var queries = new List<ActiveFormRptRowQuery>();
        foreach (var rptRow in RptRows)
        {
            var rowQuery = GetMdxRowStatementForCellset(restWrapper, rptRow);
            if (Filter != null)
            {
                rowQuery = Filter.MDX.Replace("%EMBEDMDX%", rowQuery);
            }

            // The row set and WHERE clause are built before the WITH clause, so any subset members
            // they register are already defined there.
            var whereClause = GetWhereClause(restWrapper);

            var with = _withMemberDefinitions.Count > 0
                ? "WITH " + string.Join(" ", _withMemberDefinitions)
                : string.Empty;

            // Each row formula gets its own query, with its set on axis 0 and an empty set on axis
            // 1.
            var query = $"{with} SELECT TM1IGNORE_BADTUPLES {{ {rowQuery} }} ON 0, {{}} ON 1 FROM [{View.Cube}] {whereClause}";

            queries.Add(new ActiveFormRptRowQuery(rptRow, query, GetReverseMappingForMdxQuery()));
        }
        return queries;
    }

    public ActiveFormMdxQuery GetLayoutQuery(ITM1ProviderRw restWrapper, List<string> dimensionList)
    {
        // The view's zero suppression turns into NON EMPTY on the row-set axis.
        var suppression = View.ZeroSuppression ? "NON EMPTY" : "";

        //pivot the dims that we can pivot per the dbr formulas provides
        var toPivot = dimensionList.Except(RptRows.Select(x => x.Dimension).Union(View.Titles.Select(x => x.Dimension)),
            StringComparer.OrdinalIgnoreCase).ToList();

        // With nothing to pivot, the query has a single axis made of the crossjoined rows.
        if(toPivot.Count == 0)
        {
            var rowQuery = GetRowQuery(restWrapper);
            var rowQueryString = string.Join(",", rowQuery);

            var whereClause = GetWhereClause(restWrapper);

            var with = _withMemberDefinitions.Count > 0
                ? "WITH " + string.Join(" ", _withMemberDefinitions)
                : string.Empty;

            var query = $"{with} SELECT {suppression} TM1IGNORE_BADTUPLES {{ {rowQueryString} }} ON 0 FROM [{View.Cube}] {whereClause}";

            return new ActiveFormMdxQuery() { Query = query, RollupMappings = GetReverseMappingForMdxQuery() };
        }

        // Builds one tuple per DBR formula, naming that formula's element for each pivot dimension
        // in toPivot order, such as "([Measure].[Sales])".
        var cols = new List<string>();
        foreach (var dbrFormula in RptCols)
        {
            // A formula that throws while its elements are resolved contributes no tuple. If every
            // formula throws, axis 1 holds an empty set.
            try
            {
                var handledDimensions = new List<string>();
                foreach (var dim in toPivot)
                {
                    var element = dbrFormula.GetElementForDimension(dimensionList, dim);
                    handledDimensions.Add(GetElementOrSubsetReference(restWrapper, dim, element));
                }

                StringBuilder colTuple = new StringBuilder();
                colTuple.Append("(");
                colTuple.Append(string.Join(",", handledDimensions));
                colTuple.Append(")");
                cols.Add(colTuple.ToString());
            }
            catch (Exception) { }
        }

        var columns = string.Join(",", cols);

        var rowSet = GetRowQuery(restWrapper);
        var rowString = string.Join(",", rowSet);

        var pivotWhereClause = GetWhereClause(restWrapper);

        var pivotWithClause = _withMemberDefinitions.Count > 0
            ? "WITH " + string.Join(" ", _withMemberDefinitions)
            : string.Empty;

        // The row crossjoin goes on axis 0 and the DBR tuples on axis 1.
        var pivotQuery = $"{pivotWithClause} SELECT {suppression} TM1IGNORE_BADTUPLES {{ {rowString} }} ON 0, TM1IGNORE_BADTUPLES{{ {columns} }} ON 1 FROM [{View.Cube}] {pivotWhereClause}";

        return new ActiveFormMdxQuery() { Query = pivotQuery, RollupMappings = GetReverseMappingForMdxQuery() };
    }

    /// <summary>
    /// Built fresh on each call from the current back-references, so it includes every subset
    /// registered up to now.
    /// </summary>
    public CustomRollupMappings GetReverseMappingForMdxQuery()
    {
        var mapping = new CustomRollupMappings();
        mapping.PopulateFromBackReference(_subsetRollupReferences);
        return mapping;
    }

    public string GetMdxRowStatementForCellset(ITM1ProviderRw restWrapper, TM1RPTROWFormula rptRowFormula)
    {
        // This is to accommodate lack of support for expand-above in TM1.9.4
        if (rptRowFormula.UseMDX && rptRowFormula.ExpandAbove && !restWrapper.IsExpandAboveMdxSupported())
        {
            var elementList = GetElementListFromRptRowFormula(restWrapper, rptRowFormula);

            return "{" + string.Join(",", elementList) + "}";
        }
        else
        {
            // Outside the fallback above, the set comes from the row formula's own source.
            return GetMdxRowStatementForDisplayInfo(restWrapper, rptRowFormula);
        }
    }

    public string GetMdxRowStatementForDisplayInfo(ITM1ProviderRw restWrapper, TM1RPTROWFormula rptRowFormula)
    {
        // Adds brackets only when missing, so "Region" becomes "[Region]" and "[Region]" is kept
        // as it is.
        var dimension = rptRowFormula.Dimension.StartsWith("[")
            ? rptRowFormula.Dimension
            : "[" + rptRowFormula.Dimension + "]";
        var expand = rptRowFormula.ExpandAbove;
        string start;

        // The sources take precedence in this order: element list, then subset, then MDX
        // statement, then all members of the dimension.
        if (rptRowFormula.UseElementList)
        {
            var elementList = GetElementListFromRptRowFormula(restWrapper, rptRowFormula);

            start = "{" + string.Join(",", elementList) + "}";
        }
        else if (rptRowFormula.UseSubset)
        {
            // The subset name goes between single quotes exactly as written in the formula.
            start = $"TM1SUBSETTOSET({dimension}, '{rptRowFormula.Subset}')";
        }
        else if (rptRowFormula.UseMDX)
        {
            start = "(" + rptRowFormula.MDXStatement + ")";
        }
        else
        {
            start = "TM1SUBSETALL(" + dimension + ")";
        }

        if (!expand)
        {
            return start;
        }

        // Expand-above is applied by wrapping whichever set was chosen.
        return "TM1ToggleExpandMode(" + start + ", EXPAND_ABOVE)";
    }

    private List<string> GetElementListFromRptRowFormula(ITM1ProviderRw restWrapper, TM1RPTROWFormula formula)
    {
        // A null list gives an empty list, which callers turn into "{}".
        if(formula.ElementList == null)
        {
            return new List<string>();
        }

        List<string> toRet = new List<string>(formula.ElementList.Count);

        foreach (var element in formula.ElementList)
        {
            toRet.Add(GetElementOrSubsetReference(restWrapper, formula.Dimension, element));
        }

        return toRet;
    }

    private string GetElementOrSubsetReference(ITM1ProviderRw restWrapper, string dimensionName, string elementOrSubsetName)
    {
        // Only names that resolve as subsets get a generated member. A name that resolves as an
        // element is referenced directly.
        if (ElementIsSubset(restWrapper, dimensionName, elementOrSubsetName))
        {
            if (!_subsetRollupReferences.ContainsKey(dimensionName))
            {
                _subsetRollupReferences.Add(dimensionName, new Dictionary<string, string>(_subsetRollupReferences.Comparer));
            }
            if (!_subsetRollupReferences[dimensionName].ContainsKey(elementOrSubsetName))
            {
                // Repeated references to the same subset in the same dimension reuse the member
                // created the first time, so its WITH definition is added only once.
                var newElement = Guid.NewGuid().ToString().ToLowerInvariant(); //TM1 doesn't support all characters in element names
                _withMemberDefinitions.Add($"member [{dimensionName}].[{dimensionName}].[{newElement}] as aggregate(tm1subsettoset([{dimensionName}],'{elementOrSubsetName}'))");
                _subsetRollupReferences[dimensionName].Add(elementOrSubsetName, newElement);
            }
        }

        // A registered subset resolves to "[dim].[generated name]"; anything else resolves to
        // "[dim].[name]".
        return _subsetRollupReferences.ContainsKey(dimensionName) && _subsetRollupReferences[dimensionName].ContainsKey(elementOrSubsetName)
            ? $"[{dimensionName}].[{_subsetRollupReferences[dimensionName][elementOrSubsetName]}]"
            : $"[{dimensionName}].[{elementOrSubsetName}]";
    }

    private bool ElementIsSubset(ITM1ProviderRw server, string dimension, string elementName)
    {
        try
        {
            //avoids frequent performance heavy requests to subset info endpoint
            if (_subsetRollupReferences != null && _subsetRollupReferences.ContainsKey(dimension) && _subsetRollupReferences[dimension].ContainsKey(elementName))
            {
                return true;
            }

            server.GetElementByName(dimension, elementName);

            return false;
        }
        catch (InvalidElementException)
        {
            // Only InvalidElementException leads to the subset check; other exceptions from the
            // lookup propagate to the caller.
            return SubsetExists(server, dimension, elementName);
        }
    }

    private bool ElementExists(ITM1ProviderRw server, string dimension, string elementName)
    {
        try
        {
            // A lookup that returns null also counts as not existing.
            return server.GetElementByName(dimension, elementName) != null;
        }
        catch (InvalidElementException)
        {
            return false;
        }
    }

    private bool SubsetExists(ITM1ProviderRw server, string dimension, string subsetName)
    {
        try
        {
            // Reads the stored connection's PACalcMode property, defaulting to true, and passes it
            // through to the subset lookup.
            bool pacalcMode = server.StoredConnection.GetMetadataProperty(TM1StoredConnection.PACalcMode, true);
            server.GetSubsetInfo(dimension, subsetName, pacalcMode);
            return true;
        }
        catch
        {
            // Any failure of the lookup is read as the subset not existing.
            return false;
        }
    }
}

/// <summary>
/// Pairs the MDX text with the mapping between generated members and the subsets they aggregate.
/// </summary>
public class ActiveFormMdxQuery
{
    public string Query { get; set; }

    public CustomRollupMappings RollupMappings { get; set; } = new CustomRollupMappings();
}

public class ActiveFormRptRowQuery
{
    public ActiveFormRptRowQuery(TM1RPTROWFormula rptRow, string query, CustomRollupMappings mappings)
    {
        RPTRow = rptRow;
        Query = query;
        // A null mapping is replaced with an empty one, so RollupMappings is non-null after
        // construction.
        RollupMappings = mappings ?? new CustomRollupMappings();
    }

    public TM1RPTROWFormula RPTRow { get; set; }

    public string Query { get; set; }

    public CustomRollupMappings RollupMappings { get; set; } = new CustomRollupMappings();
}
