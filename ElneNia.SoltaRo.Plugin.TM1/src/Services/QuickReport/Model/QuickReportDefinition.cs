using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;

/// <summary>
/// Holds the cube, the three axes and the data range. It is validated and then turned into an MDX
/// query.
/// </summary>
public class QuickReportDefinition
{
    public string Id { get; set; }
    public string Worksheet { get; set; }
    public string Server { get; set; }
    public string Cube { get; set; }
    public QuickReportAxisDefinition SlicerAxis { get; set; } = new();
    public QuickReportAxisDefinition ColumnAxis { get; set; } = new();
    public QuickReportAxisDefinition RowAxis { get; set; } = new();
    public QuickReportDataRange DataRange { get; set; }
    public bool UseServerFormatting { get; set; }

    /// <summary>
    ///     Checks that the retrieved query def includes all of the required information to execute a query
    ///     and that the number of tuples in the row and columns axis is in-line with what the caller expects.
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void CheckStructureValid()
    {
        if (Id == null)
            throw new Exception("Invalid Id");

        if (Cube == null)
            throw new Exception("Missing Cube Name");

        ColumnAxis.CheckStructureValid("column");
        RowAxis.CheckStructureValid("row");
        SlicerAxis.CheckStructureValid("title");

        // Only one title tuple is allowed. CheckMetadataIsValid reads Tuples[0] alone.
        if (SlicerAxis.Tuples.Count > 1) throw new Exception("More than one tuple was specified for the title axis.");

        // An empty axis counts as one tuple, so the product is the number of cells. 3 columns by 4
        // rows expects 12 values; 0 columns by 4 rows expects 4.
        var resolvedColumnTupleCount = ColumnAxis.Tuples.Count == 0 ? 1 : ColumnAxis.Tuples.Count;
        var resolvedRowTupleCount = RowAxis.Tuples.Count == 0 ? 1 : RowAxis.Tuples.Count;
        var expectedSizeOfDataRange = resolvedColumnTupleCount * resolvedRowTupleCount;
        // DataRange must be set before this check runs.
        if (expectedSizeOfDataRange != DataRange.Values.Count)
            throw new Exception(
                $"The size of the quick report data range is {DataRange.Values.Count} but {expectedSizeOfDataRange} were expected.");
    }

    /// <summary>
    ///     This method must be called after complete server extraction from the REST api is done
    ///     <p>
    ///         Purpose is to mark as invalid any cell values or tuples within the definition that are no
    ///         longer present on the cubes respective dimensions.
    ///     </p>
    /// </summary>
    /// <param name="restWrapper"></param>
    /// <exception cref="Exception"></exception>
    public void CheckMetadataIsValid(ITM1ProviderRw restWrapper)
    {
        //Title
        for (var i = 0; i < SlicerAxis.Hierarchies.Count; i++)
        {
            // This relies on CheckStructureValid having passed: there is exactly one title tuple,
            // and its members line up with the hierarchies by position.
            var hierarchy = SlicerAxis.Hierarchies[i];
            var member = SlicerAxis.Tuples[0].Members[i];

            member.IsValid =
                ElementExists(restWrapper, hierarchy.DimensionName, hierarchy.HierarchyName, member.MemberName);

            // A missing title member stops the whole check, because it filters every cell.
            if (member.IsValid == false)
                throw new Exception(
                    $"The following title axis member could not be found: [{hierarchy.DimensionName}].[{hierarchy.HierarchyName}].[{member.MemberName}]");
        }

        //Rows
        foreach (var rowTuple in RowAxis.Tuples)
        {
            // Members pair with hierarchies by index. A tuple's cells sit at StartRow plus the
            // tuple's index: StartRow 5 and index 2 give row 7.
            for (var i = 0; i < rowTuple.Members.Count; i++)
            {
                var hierarchy = RowAxis.Hierarchies[i];
                var member = rowTuple.Members[i];

                member.IsValid =
                    ElementExists(restWrapper, hierarchy.DimensionName, hierarchy.HierarchyName, member.MemberName);
            }

            //if the members of a row are not valid then it follows that all cell values on the row should be marked as
            //invalid as the row should no longer exist within the cube
            if (rowTuple.IsValid == false)
                foreach (var value in DataRange.Values.Where(v =>
                             RowAxis.Tuples.IndexOf(rowTuple) + DataRange.StartRow == v.CellAddressRow)
                             .ToList())
                    value.Invalid = true;
        }

        // An empty row axis passes. An axis that has tuples but no valid ones throws.
        if (RowAxis.Tuples.Count > 0 && RowAxis.Tuples.Count(m => m.IsValid) == 0)
            throw new Exception("The row axis is defined but contains no valid tuples.");

        //Columns
        foreach (var columnTuple in ColumnAxis.Tuples)
        {
            // A column tuple's cells sit at StartColumn plus the tuple's index: StartColumn 3 and
            // index 1 give column 4.
            for (var i = 0; i < columnTuple.Members.Count; i++)
            {
                var hierarchy = ColumnAxis.Hierarchies[i];
                var member = columnTuple.Members[i];

                member.IsValid =
                    ElementExists(restWrapper, hierarchy.DimensionName, hierarchy.HierarchyName, member.MemberName);
            }

            //if the members of a column are not valid then it follows that all cell values on the column should be marked as
            //invalid as the column should no longer exist within the cube
            if (columnTuple.IsValid == false)
                foreach (var value in DataRange.Values.Where(v =>
                             ColumnAxis.Tuples.IndexOf(columnTuple) + DataRange.StartColumn == v.CellAddressCol)
                             .ToList())
                    value.Invalid = true;
        }

        // An empty column axis passes. An axis that has tuples but no valid ones throws.
        if (ColumnAxis.Tuples.Count > 0 && ColumnAxis.Tuples.Count(m => m.IsValid) == 0)
            throw new Exception("The column axis is defined but contains no valid tuples.");
    }

    /// <summary>
    /// Only tuples marked valid go into the query, so CheckMetadataIsValid must run first. Before
    /// it runs, IsValid is false for every member.
    /// </summary>
    public string GetMDXQuery(ITM1ProviderRw restWrapper)
    {
        var columnAxisMdx = GetRowOrColumnAxisQueryExpression(ColumnAxis);
        var rowAxisMdx = GetRowOrColumnAxisQueryExpression(RowAxis);

        var whereClause = GetWhereClause();

        return $"SELECT {columnAxisMdx} ON 0, {rowAxisMdx} ON 1 " +
               $"FROM [{Cube}] {whereClause}";
    }

    /// <summary>
    /// A tuple with several members is wrapped in parentheses, for example
    /// ([A].[A].[x],[B].[B].[y]). A single member is written without parentheses.
    /// </summary>
    private string GetRowOrColumnAxisQueryExpression(QuickReportAxisDefinition axis)
    {
        var axisExpressions = new List<string>(axis.Tuples.Count);

        foreach (var axisTuple in axis.Tuples.Where(t => t.IsValid))
        {
            var axisExpressionMembers = new List<string>(axisTuple.Members.Count);

            for (var i = 0; i < axis.Hierarchies.Count; i++)
            {
                var hierarchy = axis.Hierarchies[i];
                var member = axisTuple.Members[i];

                axisExpressionMembers.Add($"[{hierarchy.DimensionName}].[{hierarchy.HierarchyName}].[{member.MemberName}]");
            }

            var axisExpressionMembersStatement = string.Join(",", axisExpressionMembers);
            axisExpressions.Add(axisExpressionMembers.Count > 1
                ? "(" + axisExpressionMembersStatement + ")"
                : axisExpressionMembersStatement);
        }

        var axisTupleRangeStatement = string.Join(",", axisExpressions);

        // DIMENSION PROPERTIES is added only when the axis has at least one valid tuple. Otherwise
        // the axis becomes "{  } ".
        var dimensionPropertyFilter = axisExpressions.Count > 0
            ? "DIMENSION PROPERTIES MEMBER_UNIQUE_NAME, MEMBER_NAME, MEMBER_CAPTION, LEVEL_NUMBER, CHILDREN_CARDINALITY "
            : "";

        return "{ " + axisTupleRangeStatement + " } " + dimensionPropertyFilter;
    }

    /// <summary>
    /// Only valid title tuples are used. With none, no WHERE clause is written, and the CELL
    /// PROPERTIES list is left out too.
    /// </summary>
    private string GetWhereClause()
    {
        var axisExpressions = new List<string>();

        foreach (var title in SlicerAxis.Tuples.Where(t => t.IsValid))
            for (var i = 0; i < title.Members.Count; i++)
            {
                var hierarchy = SlicerAxis.Hierarchies[i];
                var member = title.Members[i];

                axisExpressions.Add($"[{hierarchy.DimensionName}].[{hierarchy.HierarchyName}].[{member.MemberName}]");
            }

        var axisTupleRangeStatement = string.Join(",", axisExpressions);

        if (!axisExpressions.Any())
            return "";

        return $"WHERE ( {axisTupleRangeStatement} ) " +
               $"CELL PROPERTIES CELL_ORDINAL, VALUE, FORMATTED_VALUE, FORMAT_STRING, UPDATEABLE, TM1UPDATEABLE, ANNOTATED, CONSOLIDATED";
    }

    /// <summary>
    /// A null result or an InvalidElementException means the element was not found. Any other
    /// exception propagates.
    /// </summary>
    private bool ElementExists(ITM1ProviderRw server, string dimension, string hierarchy, string elementName)
    {
        try
        {
            return server.GetElementByName(dimension, hierarchy, elementName) != null;
        }
        catch (InvalidElementException)
        {
            return false;
        }
    }
}
