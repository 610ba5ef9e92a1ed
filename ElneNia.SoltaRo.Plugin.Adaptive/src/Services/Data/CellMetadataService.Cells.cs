// The part of CellMetadataService that finds the elements standing behind one cell of the
// design sheet, which the cell's label is evaluated from.
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data;

using AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;

internal partial class CellMetadataService
{
    /// <summary>
    /// The sheet filters, then the column's criteria, then the row's, as a tuple takes them: an
    /// element replaces those taken earlier for its dimension. The report date and stratum map are
    /// already applied to the elements when the design sheet is read.
    /// </summary>
    private List<Element> GetCellMetadata(DateTime reportDate, StratumMapService stratumMapService, int row, int col)
    {
        var elements = _filters.ToList();
        var axisElements = _metadataCols.Where(x => x.Location.CellAddressCol == col)
            .Concat(_metadataRows.Where(x => x.Location.CellAddressRow == row));
        foreach (var axisElement in axisElements)
        {
            var criteriaElements = axisElement.Criteria?.AllElements ?? new List<Element>();
            var keys = criteriaElements.Select(x => x.DimensionKey).ToHashSet();
            elements.RemoveAll(x => keys.Contains(x.DimensionKey));
            elements.AddRange(criteriaElements);
        }
        return elements;
    }
}
