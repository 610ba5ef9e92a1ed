/*
 * Builds one grid row. It copies the row's header members, appends the row grouping members, then
 * creates one ViewDataColumn for each combination of members across the view's Dimension or
 * Scenario column fields.
 */
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation;
using System.Collections.Generic;
using System.Linq;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model
{
    public class ViewDataRow
    {
        public List<ViewTuplePart> RowHeaders { get; }
        public List<ViewDataColumn> Columns { get; }

        public ViewDataRow(List<ViewTuplePart> rowHeaders, GetSomeResult view, PigmentDataResult dataResult,
            Dictionary<string, double> dataTuples)
        {
            // Copied with ToList so that appending groupings leaves the tuple list passed in
            // unchanged.
            RowHeaders = rowHeaders.ToList();
            var groupings = ViewData.GetHeaderGroupings(view.rows, RowHeaders, dataResult);
            RowHeaders.AddRange(groupings);
            // Every row builds the same column combinations, so all rows have equal column counts,
            // which DumpTable relies on.
            Columns = view.columns.Where(x => (x.kind == "Dimension" || x.kind == "Scenario"))
                .Select(colSpec =>
                    dataResult.GetPivotColumnByPivotId(colSpec.id).ModalityIds
                        .Select(memberId => new ViewTuplePart
                            { PivotFieldId = colSpec.id, MemberId = memberId }))
                .Cartesian()
                .Select(t => new ViewDataColumn(RowHeaders, t.ToList(), view, dataResult, dataTuples))
                .ToList();
        }
    }
}
