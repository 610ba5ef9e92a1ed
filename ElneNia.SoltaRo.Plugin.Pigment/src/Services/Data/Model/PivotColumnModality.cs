/*
 * Describes the values available in a pivot column. Path maps each grouping pivot field to the
 * member it sits under, and AvailableValues lists member IDs. It is built either from a modality
 * of a computed data result or from the displayed values of a view definition.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model
{
    public class PivotColumnModality
    {
        public Dictionary<string, string> Path { get; set; }
        public List<string> AvailableValues { get; set; }

        public PivotColumnModality()
        {
        }

        public PivotColumnModality(PigmentDataResult.PivotColumn pivotColumn, 
            PigmentDataResult.OrderedModality modality, PigmentDataResult dataResult)
        {
            // Each grouping-path step gives a pivot column index and a member index. Both are
            // resolved to that column's field ID and member ID. Two steps that hit the same field
            // make ToDictionary throw.
            Path = modality.GroupingPath
                .ToDictionary(x => dataResult.GetPivotColumn(x.PivotIndex).PivotFieldId,
                    x => dataResult.GetPivotColumn(x.PivotIndex).GetElementByIndex(x.Modality));

            AvailableValues = modality.Modalities
                .Select(x => pivotColumn.GetElementByIndex(x))
                .ToList();
            if (modality.HasNullModality)
            {
                // A null entry stands for the modality's null member, so readers of this list must
                // accept nulls.
                AvailableValues.Add(null);
            }
        }

        public PivotColumnModality(GetSomeResult view)
        {
            // A view-level list has no grouping, so Path is empty rather than null.
            Path = new Dictionary<string, string>();
            AvailableValues = view.values
                .Where(o => o.displayed)
                .Select(o => o.id)
                .ToList();
        }
    }
}
