/*
 * Renders a sheet specification as plain text for telemetry: four titled filter lists, then the
 * metadata entries of the rows, columns and cells, each section closed by a blank line. Rows are
 * sorted by row address and columns by column address. Cells are sorted by row only, so cells
 * within one row keep their input order.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using System.Text;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Telemetry;

public class TelemetrySheetSpec
{
    public static string ParseSheetSpec(List<AxisElement> rows, List<AxisElement> cols, List<AxisElement> cells,
        List<Element> userDefaults, List<Element> filterOverrides, List<Element> sheetFilters, List<Element> filters)
    {
        //Filters
        var sb = new StringBuilder();
        PrintFiltersList(sb, "EFFECTIVE FILTERS", filters);
        PrintFiltersList(sb, "USER DEFAULT FILTERS", userDefaults);
        PrintFiltersList(sb, "FILTER OVERRIDES", filterOverrides);
        PrintFiltersList(sb, "SHEET FILTERS ", sheetFilters);

        // Grid
        PrintAxisElement(sb, rows.OrderBy(x => x.Location.CellAddressRow).ToList(), true, false);
        PrintAxisElement(sb, cols.OrderBy(x => x.Location.CellAddressCol).ToList(), false, true);
        PrintAxisElement(sb, cells.OrderBy(x => x.Location.CellAddressRow).ToList(), true, true);

        return sb.ToString();
    }

    private static void PrintFiltersList(StringBuilder sb, string title, List<Element> filters)
    {
        sb.AppendLine(title);

        foreach (var filter in filters)
        {
            // The entity id is appended only when it is zero or more: EntityId 3 with Id 12 prints
            // as "Type_3: 12", while EntityId -1 prints as "Type: 12".
            sb.AppendLine($"\t{filter.EntityType.ToString()}{(filter.EntityId >= 0 ? $"_{filter.EntityId}" : "")}: {filter.Id}");
        }

        sb.AppendLine("");
    }


    private static void PrintAxisElement(StringBuilder sb, List<AxisElement> list, bool isRow, bool isCol)
    {
        // Both flags true marks the cell section; the same flags also pick the location format
        // further down.
        if (isRow & isCol)
        {
            sb.AppendLine("CELLS");
        }
        else if (isRow)
        {
            sb.AppendLine("ROWS");
        }
        else if (isCol)
        {
            sb.AppendLine("COLUMNS");
        }

        // Only MetaData axis elements are printed, and elements of other types are skipped.
        var metadataList = list.Where(x => x.Type == AxisElementTypeEnum.MetaData);
        foreach (var metadata in metadataList)
        {
            string location = "";
            if (isRow & isCol)
            {
                location = $"R[{metadata.Location.CellAddressRow}]C[{metadata.Location.CellAddressCol}]";
            }
            else if (isRow)
            {
                location = $"R[{metadata.Location.CellAddressRow}]";
            }
            else if (isCol)
            {
                location = $"C[{metadata.Location.CellAddressCol}]";
            }

            var tiers = metadata.Criteria.GetTiers();
            var entities = new List<string>();
            foreach (var tier in tiers)
            {
                // Each criteria tier becomes type_id: elementKey, and removing "_-1" drops the id
                // for tiers whose EntityId is -1. The tiers are joined with " | " after a location
                // such as R[4]C[2].
                var entityString = $"{tier.EntityType.ToString()}_{tier.EntityId}".Replace("_-1", "") + ": " + tier.ElementKey;
                entities.Add(entityString);
            }
            sb.AppendLine($"{location} - {string.Join(" | ", entities)}");
        }

        sb.AppendLine("");
    }
}
