/*
 * Turns the results of written input formulas into log entries. For each plain input cell, the
 * cell's tuple vector is resolved through its worksheet's tuple map, and each coordinate is named
 * by dimension and element from the metadata. Modeled input cells skip that lookup and take their
 * tuple parts straight from the formula's version, import key and value name. Locations are
 * shifted to one-based numbers, so row index 0 is logged as Row 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data;

/// <summary>
/// Collects one log entry per written cell, for both plain input cells and modeled input cells.
/// </summary>
public class AdaptiveInputTupleTable
{
    /// <summary>
    /// SetTuples only appends, so calling it twice keeps the entries from both calls.
    /// </summary>
    public List<IInputTupleLog> InputTuples { get; set; } = new();

    internal void SetTuples(AdaptiveMetadata                                  metadata, List<AIINPUTFormula> tuples,
        List<AIMODELEDINPUTFormula>                                           modeledInputCells,
        Dictionary<string, Dictionary<string, string>> tupleMaps)
    {
        foreach (var input in tuples)
        {
            // Sheets without a map get null, and GetTupleVector receives that null.
            var tupleMap = tupleMaps.GetValueOrDefault(input.Location.Worksheet.Name);

            var tupleVector = input.GetTupleVector(metadata, tupleMap);

            // One TuplePart is built per coordinate, and coordinates keep their order from the
            // vector.
            var tupleParts = tupleVector.Coordinates.Select(x =>
                    GetTupleParts(metadata, x)
                )
                .ToList();
           
            // If two coordinates resolve to dimensions with the same name, ToDictionary below
            // throws an ArgumentException on the duplicate key.
            InputTuples.Add(new InputTupleLog()
            {
                File = "",
                Sheet = input.Location.SheetName,
                Row = input.Location.RowNumber + 1,
                Column = input.Location.ColNumber + 1,
                TrackingId = "",
                Status = input.IsSuccess ? "Success" : "Error",
                ErrorMessage = input.Exception?.Message,
                Value = input.InputValue?.ToString(),
                InfoParts = new Dictionary<string, string>() {{ "Adaptive Sheet", input.AdaptiveSheetName }},
                TupleParts = tupleParts.ToDictionary(x => x.DimensionName, x => x.ElementName)
            });
        }

        foreach (var modeledInput in modeledInputCells)
        {
            // The version string is both key and value here. If it equals the import key name or
            // "Import Value", the initializer's Add throws on the duplicate key.
            InputTuples.Add(new InputTupleLog()
            {
                File = "",
                Sheet = modeledInput.Location.SheetName,
                Row = modeledInput.Location.RowNumber + 1,
                Column = modeledInput.Location.ColNumber + 1,
                TrackingId = "",
                Status = modeledInput.IsSuccess ? "Success" : "Error",
                ErrorMessage = modeledInput.Exception?.Message,
                Value = modeledInput.InputValue?.ToString(),
                InfoParts = new Dictionary<string, string>() { { "Adaptive Sheet", modeledInput.AdaptiveSheetName } },
                TupleParts = new Dictionary<string, string>()
                {
                        { modeledInput.Version, modeledInput.Version },
                        { modeledInput.ImportKeyName, modeledInput.ImportKeyValue },
                        { "Import Value", modeledInput.InputValueName }
                }
            });
        }
    }

    private TuplePart GetTupleParts(AdaptiveMetadata metadata, Coordinate coordinate)
    {
        // The coordinate's type and entity id together pick the dimension whose element ids are
        // resolved below.
        var dimension = metadata.GetDimension(coordinate.Type, coordinate.EntityId);

        // Ids that are not found in the dimension give a null name, and string.Join writes nulls
        // as empty text.
        var elements = coordinate.GetElements().Select(x => dimension.GetElementById(x.Id)?.Name).ToList();

        // Several elements in one coordinate are joined, for example "East, West".
        return new TuplePart() { DimensionName = dimension.Name, ElementName = string.Join(", ", elements) };
    }

    /// <summary>
    /// Pairs a dimension name with the element names joined for one coordinate.
    /// </summary>
    public class TuplePart
    {
        public string DimensionName { get; set; }
        public string ElementName { get; set; }
    }
}
