/*
 * Parses the top-level response of a custom report values call and reshapes its grid in two ways.
 * GetResponseVectors gives one AIVector per row and column pair, with the filter coordinates
 * attached. GetReportDataTable lays the same grid out as a DataTable. Both read Output.Report, so
 * both expect a response that has output and report nodes.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Response;

public class AICustomReportValuesResponse
{
    public AICustomReportValuesResponse()
    {
        Messages = [];
    }

    public AICustomReportValuesResponse(XmlNode node)
    {
        Success = node.Select("@success", false);
        Obsolete = node.Select("@obsolete", false);
        Messages = node.SelectNodes("messages/message")?.OfType<XmlNode>().Select(x => new AIMessage(x)).ToList() ?? [];
        Output = AICustomReportValuesOutput.CreateInstance(node.SelectSingleNode("output"));
    }

    public bool Success { get; set; }
    public bool Obsolete { get; set; }
    public List<AIMessage> Messages { get; set; }

    public AICustomReportValuesOutput Output { get; set; }

    /// <summary>
    /// Yields rows times columns vectors, so 3 rows and 4 columns give 12, even where a row has no
    /// cell for a column.
    /// </summary>
    public List<AIVector> GetResponseVectors()
    {
        var vectors = new List<AIVector>();
        var colFilterCoordsList = Output.Report.Filters?.Coordinates ?? [];
        foreach (var row in Output.Report.Rows)
        {
            foreach (var col in Output.Report.Columns)
            {
                // AICoord does not override equality, so Union removes only a repeated instance
                // and otherwise concatenates the row, column and filter coordinates in that order.
                var combinedCoords =
                    row.Coordinates
                        .Union(col.Coordinates)
                        .Union(colFilterCoordsList)
                        .ToList();
                var colCoords =
                    combinedCoords
                        .Select(x => x.CreateCoordinate())
                        .ToList();
                var cell = row.Cells
                    .FirstOrDefault(x => x.Column == col.Id);
                // A missing cell is reported as value 0 and not blank, which differs from a cell
                // flagged blank.
                vectors.Add(new AIVector
                {
                    Coordinates = colCoords,
                    Value = cell?.Value ?? 0.0m,
                    IsBlank = cell?.Blank ?? false
                });
            }
        }

        return vectors;
    }

    public DataTable GetReportDataTable(AdaptiveMetadata metadata)
    {
        var dt = new DataTable();
        var numRowLabelCols = Output.Report.NumColumnsOfRowLabels;
        var numRowsOfHeader = Output.Report.NumRowsOfColumnLabels;
        var numberOfDataCols = Output.Report.NumberOfDataColumns;

        // With 2 row label columns and 3 data columns, this makes Col0 to Col4: header rows fill
        // Col2 to Col4, then each report row fills all five.
        for (var i = 0; i < numRowLabelCols + numberOfDataCols; i++)
        {
            dt.Columns.Add($"Col{i}");
        }

        //create header row cols
        for (var rowIndex = 0; rowIndex < numRowsOfHeader; rowIndex++)
        {
            var dataRow = dt.NewRow();
            for (var colIndex = 0; colIndex < numberOfDataCols; colIndex++)
            {
                // Header row i takes each column's i-th coordinate, so every column needs at least
                // as many coordinates as the first column, which sets numRowsOfHeader.
                var coord = Output.Report.Columns[colIndex].Coordinates[rowIndex].CreateCoordinate();
                dataRow[$"Col{colIndex + numRowLabelCols}"] = "'" + GetFriendlyName(metadata, coord);
            }

            //put the attribute names in the last header row of the report
            if (rowIndex == numRowsOfHeader - 1) // last row
            {
                // The label columns get dimension names, read from the first row's coordinates in
                // order. When there are no columns, no header row is written, so these names never
                // appear.
                for (var colIndex = 0; colIndex < numRowLabelCols; colIndex++)
                {
                    var coord = Output.Report.Rows.First().Coordinates[colIndex];
                    var dim = metadata.GetDimension(coord.Type, coord.EntityId);
                    dataRow[$"Col{colIndex}"] = dim.Name;
                }
            }

            dt.Rows.Add(dataRow);
        }

        //create rows
        foreach (var row in Output.Report.Rows)
        {
            var dataRow = dt.NewRow();

            for (var rowLabelCol = 0; rowLabelCol < numRowLabelCols; rowLabelCol++)
            {
                var coord = row.Coordinates[rowLabelCol].CreateCoordinate();
                dataRow[$"Col{rowLabelCol}"] = "'" + GetFriendlyName(metadata, coord);
            }

            for (var dataCol = 0; dataCol < numberOfDataCols; dataCol++)
            {
                var col = Output.Report.Columns[dataCol];
                var aiCell = row.Cells.FirstOrDefault(x => x.Column == col.Id);
                var name = $"Col{dataCol + numRowLabelCols}";
                // Blank or missing cells leave the field unset, so it holds DBNull rather than
                // zero.
                if (aiCell != null && !aiCell.Blank)
                {
                    dataRow[name] = aiCell.Value;
                }
            }

            dt.Rows.Add(dataRow);
        }

        return dt;
    }

    /// <summary>
    /// Maps a coordinate to a display name through metadata, and throws for any element that is not
    /// a Request.AIElement.
    /// </summary>
    private string GetFriendlyName(AdaptiveMetadata metadata, Coordinate coord)
    {
        var dimension = metadata.GetDimension(coord.Type, coord.EntityId);
        if (coord.Element is not Request.AIElement aiElement)
            throw new Exception("coord.Element is not a Request.AIElement");
        var element = aiElement;
        var elementId = element.Id;
        // For example, an uncategorized element with Id 7 is looked up as -7, while Id 0 stays 0
        // and takes the label branch below.
        if (element.IsUncategorized) // if attribute element is uncategorized 
            elementId = -elementId; // ... return in negative format
        if (element.IsUncategorized && elementId == 0) // if is uncategorized and zero element
            return dimension.Name + " (Uncategorized)"; // return "(Uncategorized)" label
        return dimension.GetElementById(elementId)?.Name ?? element.Key; // else attempt convert key to friendly element name
    }
}
