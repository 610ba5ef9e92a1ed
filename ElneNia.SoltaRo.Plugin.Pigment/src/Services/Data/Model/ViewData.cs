/*
 * Turns a view definition and a computed data result into a grid and can dump it as a string
 * table. The constructor indexes the first projection's values by a key of joined pivot indexes.
 * It then combines the members of every Dimension or Scenario row field into one ViewDataRow per
 * combination, and each row builds its columns the same way. DumpTable reads the grid back,
 * putting column headers on top, row headers on the left and values in the body.
 * GetHeaderGroupings is shared by rows and columns to fill in Grouping fields from the header
 * members.
 */
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation;
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model
{
    public class ViewData
    {
        public List<ViewTuplePart> Pages { get; }
        public List<ViewDataRow> Rows { get; set; }

        public ViewData(GetSomeResult view, PigmentDataResult dataResult)
        {
            var projection = dataResult.Projections[0];
            // Each line's pivots are joined with a | delimiter, the same format a ViewDataColumn
            // uses for its PivotKey lookup. Only the first value of each line is kept, and two
            // lines with the same key make ToDictionary throw.
            var dataTuples = projection.Lines.ToDictionary(x =>
                    x.Pivots.ToDelimitedList("|"),
                x => x.Values[0].decimalValue);


            // Example: row fields A (a1, a2) and B (b1, b2, b3) combine into 6 member tuples, and
            // each tuple becomes one ViewDataRow. Grouping fields are left out here and filled in
            // later by GetHeaderGroupings.
            Rows = view.rows.Where(x => (x.kind == "Dimension" || x.kind == "Scenario"))
                .Select(rowSpec =>
                    dataResult.GetPivotColumnByPivotId(rowSpec.id).ModalityIds
                        .Select(memberId => new ViewTuplePart
                            { PivotFieldId = rowSpec.id, MemberId = memberId }))
                .Cartesian()
                .Select(x => new ViewDataRow(x.ToList(), view, dataResult, dataTuples))
                .ToList();
        }

        /* Expects metadata by dimension ID */
        public string[,] DumpTable(List<PigmentDimension> metadata, PigmentDataResult dataResult)
        {
            // ToDictionary throws when two dimensions share an ID.
            var metadataMap = metadata.ToDictionary(x => x.ID, x => x);

            // All sizes come from the first row and its first column, so the layout relies on
            // every row having the same column and header counts. First throws when there are no
            // rows or no columns.
            var firstRow = Rows.First();
            var firstRowColumn = firstRow.Columns.First();
            var columnsCount = firstRow.Columns.Count;
            var rowsCount = Rows.Count;
            var columnHeaderCount = firstRowColumn.ColumnHeaders.Count;
            var rowHeadersCount = firstRow.RowHeaders.Count;
            var totalColCount = rowHeadersCount + columnsCount;

            // Example: 2 column headers, 3 rows, 1 row header and 4 columns give a 5 by 5 table.
            // The 2 by 1 top-left corner is never written and stays null.
            var table = new string[columnHeaderCount + rowsCount, totalColCount];

            /* Generate Col headers */
            for (var tableRowIdx = 0; tableRowIdx < columnHeaderCount; tableRowIdx++)
            for (var tableColIdx = 0; tableColIdx < columnsCount; tableColIdx++)
                table[tableRowIdx, tableColIdx + rowHeadersCount] =
                    GetMetadataLabel(firstRow.Columns[tableColIdx].ColumnHeaders[tableRowIdx], metadataMap, dataResult);

            /* Generate Row headers */
            for (var tableRowIdx = 0; tableRowIdx < rowsCount; tableRowIdx++)
            for (var tableColIdx = 0; tableColIdx < rowHeadersCount; tableColIdx++)
                table[tableRowIdx + columnHeaderCount, tableColIdx] =
                    GetMetadataLabel(Rows[tableRowIdx].RowHeaders[tableColIdx], metadataMap, dataResult);

            // Body cells are offset by both header counts. A cell with no matching data tuple gets
            // "#N/A", so missing data can't be mistaken for a zero.
            for (var tableRowIdx = 0; tableRowIdx < rowsCount; tableRowIdx++)
            for (var tableColIdx = 0; tableColIdx < columnsCount; tableColIdx++)
            {
                var column = Rows[tableRowIdx].Columns[tableColIdx];
                table[tableRowIdx + columnHeaderCount, tableColIdx + rowHeadersCount] =
                    column.HasValueSet ? column.Value.ToString() : "#N/A";
            }

            return table;
        }

        /// <summary>
        /// A Dimension header is looked up by its target dimension ID, and a VirtualDimension
        /// header under the fixed "Scenarios" key. The label is "DimensionName - MemberName". Any
        /// other kind, or an unknown dimension or member, falls back to "pivotFieldId_memberId".
        /// </summary>
        private string GetMetadataLabel(ViewTuplePart tuplePart, Dictionary<string, PigmentDimension> metadataMap, PigmentDataResult dataResult)
        {
            var pivotColumn = dataResult.GetPivotColumnByPivotId(tuplePart.PivotFieldId);
            PigmentDimension dimension = null;

            if (pivotColumn.Kind == "Dimension")
            {
                dimension = metadataMap.GetValueOrDefault(pivotColumn.TargetDimensionId);
            } 
            else if (pivotColumn.Kind == "VirtualDimension")
            {
                dimension = metadataMap.GetValueOrDefault("Scenarios");
            }
            
            var memberValue = dimension?.Members?.GetValueOrDefault(tuplePart.MemberId);
            if (dimension == null || memberValue == null)
            {
                return tuplePart.PivotFieldId + "_" + tuplePart.MemberId;
            }
            
            return dimension.Name + " - " + memberValue.Name;
        }

        /// <summary>
        /// Returns one tuple part per Grouping field in the list. Its MemberId is taken from the
        /// grouping path of the ordered modality that contains each header member. A later header
        /// overwrites an earlier one's value, and a grouping no header reaches keeps a null
        /// MemberId.
        /// </summary>
        public static List<ViewTuplePart> GetHeaderGroupings(List<RowOrColumn> list,
            List<ViewTuplePart> headers, PigmentDataResult dataResult)
        {
            var groupings = list.Where(x => x.kind == "Grouping")
                .Select(x => new ViewTuplePart
                    { PivotFieldId = x.id, MemberId = null })
                .ToDictionary(x => x.PivotFieldId, x => x);
            foreach (var tuple in headers)
            {
                var pivotColumn = dataResult.GetPivotColumnByPivotId(tuple.PivotFieldId);
                var elementIndex = pivotColumn.GetElementIndex(tuple.MemberId);
                var modality = pivotColumn.OrderedModalities
                    .FirstOrDefault(x => x.Modalities.Contains(elementIndex));
                // A header whose element belongs to no ordered modality adds no grouping values.
                if (modality == null) continue;
                foreach (var groupingPath in modality.GroupingPath)
                {
                    var linkedPivotColumn = dataResult.PivotColumns[groupingPath.PivotIndex];
                    var memberId = linkedPivotColumn.GetElementByIndex(groupingPath.Modality);
                    var tuplePart = groupings.GetValueOrDefault(linkedPivotColumn.PivotFieldId);
                    // A grouping path must point only at fields listed as Grouping in the view, or
                    // construction fails here.
                    if (tuplePart == null)
                        throw new Exception("Missing grouping " + linkedPivotColumn.PivotFieldId + " ");
                    
                    tuplePart.MemberId = memberId;
                }
            }

            return groupings.Values.ToList();
        }
    }
}
