/*
 * Represents one body cell of the grid. It joins the row and column header members and resolves
 * each projection pivot to an element index. It then looks the value up by the joined index key in
 * the value table that ViewData built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model
{
    public class ViewDataColumn
    {
        public List<ViewTuplePart> ColumnHeaders { get; }
        public List<int> PivotIndexes { get; set; }
        public string PivotKey { get; set; }
        public double Value { get; set; }
        public bool HasValueSet { get; set; }

        public ViewDataColumn(
            List<ViewTuplePart> rowHeaders,
            List<ViewTuplePart> colHeaders,
            GetSomeResult view,
            PigmentDataResult dataResult,
            Dictionary<string, double> dataTuples)
        {
            // ColumnHeaders is the same list instance as colHeaders, so the grouping parts added
            // below also appear in the caller's list.
            ColumnHeaders = colHeaders;
            var groupings = ViewData.GetHeaderGroupings(view.columns, ColumnHeaders, dataResult);
            ColumnHeaders.AddRange(groupings);

            var projection = dataResult.Projections[0];
            // The row headers already include the row groupings, and the column headers now
            // include the column groupings, so grouping fields resolve here too. A field present
            // on both sides makes ToDictionary throw.
            var tupleMap = rowHeaders.Concat(colHeaders).ToDictionary(x => x.PivotFieldId, x => x.MemberId);
            PivotIndexes = projection.PivotReferences.Select(x =>
                {
                    var pivotColumn = dataResult.GetPivotColumn(x.Index);
                    var memberId = tupleMap.GetValueOrDefault(pivotColumn.PivotFieldId);
                    // Every projection pivot must be covered by a header member. A missing field,
                    // or a grouping whose MemberId stayed null, throws.
                    if (memberId == null)
                    {
                        throw new Exception("Missing Dimension " + pivotColumn.PivotFieldId + " in rowHeaders & colHeaders");
                    }
                    return pivotColumn.GetElementIndex(memberId);
                })
                .ToList();
            PivotKey = PivotIndexes.ToDelimitedList("|");
            // GetValueOrDefault gives 0 for a missing key, so HasValueSet is what tells a real
            // zero from absent data.
            HasValueSet = dataTuples.ContainsKey(PivotKey);
            Value = dataTuples.GetValueOrDefault(PivotKey);
        }
    }
}
