/*
 * Turns a PigmentDataResult into row-and-column form. Headers lists each pivot column's ordered
 * modalities, plus one extra header for value fields. Projections holds, for each projection, its
 * pivot labels and one PivotLine for each non-empty value. Headers stays null and Projections
 * stays empty until Parse runs. Each Parse call replaces Headers but appends to Projections, so a
 * second call duplicates every projection. Parse also writes modality ids, layer and reference
 * indices and statuses into the result's PivotColumn and ValueColumn objects, and its later steps
 * read those fields back.
 */
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation;
using System.Collections.Generic;
using System.Linq;
using static ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation.PigmentDataResult;
using Value = ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation.PigmentDataResult.Value;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model
{
    public class DataResult
    {
        public List<Header> Headers { get; set; }
        public List<ProjectionLines> Projections { get; set; } = new List<ProjectionLines>();


        /// <summary>
        /// The view feeds only the synthetic value-field header; the result supplies every column,
        /// projection and modality list.
        /// </summary>
        private readonly GetSomeResult _view;
        private readonly PigmentDataResult _result;

        public DataResult(GetSomeResult view, PigmentDataResult result)
        {
            _view = view;
            _result = result;
        }

        public void Parse()
        {
            List<PivotColumn> pivotColumns = _result.PivotColumns;
            List<ValueColumn> valueColumns = _result.ValueColumns;
            List<Projection> projections = _result.Projections;
            Dictionary<string, List<string>> modalityIdsByDimensionId = _result.ModalityIdsByDimensionId;
            List<string> scenarioModalityIds = _result.ScenarioModalityIds;
            foreach (PivotColumn pivotColumn in pivotColumns)
            {
                // Dimension columns take their modality ids from the dictionary keyed by target
                // dimension, and VirtualDimension columns take the scenario list; columns of any
                // other kind keep their ModalityIds.
                if (pivotColumn.Kind == "Dimension")
                {
                    // A null target is rejected before the dictionary lookup; an id missing from
                    // the dictionary still throws from the indexer.
                    if(pivotColumn.TargetDimensionId == null)
                    {
                        throw new System.ApplicationException("TargetDimensionId is null - " + Newtonsoft.Json.JsonConvert.SerializeObject(this));
                    }
                    pivotColumn.ModalityIds = modalityIdsByDimensionId[pivotColumn.TargetDimensionId];
                }
                else if (pivotColumn.Kind == "VirtualDimension")
                {
                    pivotColumn.ModalityIds = scenarioModalityIds;
                }
            }

            // Headers keeps pivot column order and ends with one synthetic header whose single
            // modality comes from the view, so two pivot columns give three headers.
            Headers = pivotColumns.Select(pivotColumn => new Header()
            {
                Id = pivotColumn.PivotFieldId,
                OrderedModalities = pivotColumn.OrderedModalities.Select(modality => new PivotColumnModality(pivotColumn, modality, _result)).ToList()
            }).Append(new Header
            {
                Id = "__field_as_pivot_header_id__",
                OrderedModalities = new List<PivotColumnModality>()
                {
                    new PivotColumnModality(_view)
                }
            }).ToList();

            
            foreach (Projection projection in projections)
            {
                // Inverts ValueLayerIndices onto the columns: [3, 0] gives column 3 layer 0 and
                // column 0 layer 1. The columns are shared by all projections, so this runs per
                // projection before its lines are read.
                for (int i = 0; i < projection.ValueLayerIndices.Count; ++i)
                {
                    int valueIndex = projection.ValueLayerIndices[i];
                    valueColumns[valueIndex].ValueLayerIndex = i;
                }

                // Same inversion for value references, also copying each reference's status onto
                // its column.
                for (int i = 0; i < projection.ValueReferences.Count; ++i)
                {
                    ValueReference valueReference = projection.ValueReferences[i];
                    ValueColumn valueColumn = valueColumns[valueReference.index];

                    valueColumn.ValueReferenceIndex = i;
                    valueColumn.ValueReferenceStatus = valueReference.status;
                }

                List<Line> lines = projection.Lines;
                // Value columns in layer order, so each column's ValueLayerIndex points at its own
                // slot in a line's Values and Layers.
                List<PigmentDataResult.ValueColumn> tableValueHeader = projection.ValueLayerIndices.Select(index => valueColumns[index]).ToList();

                List<PivotLine> pivotLines = new List<PivotLine>();
                foreach (Line line in lines)
                {
                    foreach (PigmentDataResult.ValueColumn valueHeader in tableValueHeader)
                    {

                        Value value = line.Values[valueHeader.ValueLayerIndex];
                        // Empty cells produce no PivotLine, so a line can yield fewer entries than
                        // there are value columns.
                        if (value.Type == "Empty")
                        {
                            continue;
                        }

                        object aggregator = null;

                        // Position k of line.Pivots is an element index into the pivot column
                        // named by PivotReferences[k]; unresolved elements become "BLANK", and the
                        // value field id goes last. Pivots [2, 0] with two references gives
                        // [element 2, element 0, field id].
                        List<string> labels = line.Pivots.Select((elementIndex, columnIndex) => pivotColumns[projection.PivotReferences[columnIndex].Index].GetElementByIndex(elementIndex) ?? "BLANK")
                            .Append(valueHeader.valueFieldId).ToList();
                        pivotLines.Add(new PivotLine()
                        {
                            Labels = labels,
                            Value = value.decimalValue,
                            Aggregator = aggregator,
                            Layer = line.Layers[valueHeader.ValueLayerIndex],
                            Status = valueHeader.ValueReferenceStatus
                        });
                    }
                }
                // One label set per pivot reference, with null Labels when the reference has no
                // Modalities, followed by an entry listing the field id of every value column, not
                // only this projection's.
                List<ProjectionLabels> projectionLabels = projection.PivotReferences.Select(pivotReference =>
                {
                    ProjectionLabels projectionLabels = new ProjectionLabels()
                    {
                        Index = pivotReference.Index,
                        PivotFieldId = pivotColumns[pivotReference.Index].PivotFieldId
                    };
                    projectionLabels.Labels = pivotReference.Modalities?.Select(modality => pivotColumns[pivotReference.Index].GetElementByIndex(modality)).ToList();
                    return projectionLabels;
                }).Append(new ProjectionLabels()
                {
                    Index = pivotColumns.Count - 1,
                    PivotFieldId = "__field_as_pivot_header_id__",
                    Labels = valueColumns.Select(x => x.valueFieldId).ToList()
                }).ToList();
                Projections.Add(new ProjectionLines(projectionLabels, pivotLines));
            }

        }

        /// <summary>
        /// Maps each referenced value column's field id to the pivot field id of the projection's
        /// first pivot reference. First throws when there are no pivot references, and Add throws
        /// on a repeated field id.
        /// </summary>
        private static Dictionary<string, string> GetAggregatorMap(Projection projection, List<PivotColumn> pivotColumns, List<ValueColumn> valueColumns)
        {
            List<int> projectionIndexes = projection.PivotReferences.Select(x => x.Index).ToList();
            List<int> valueReferences = projection.ValueReferences.Select(x => x.index).ToList();
            Dictionary<string, string> result = new Dictionary<string, string>();

            string dimensionId = pivotColumns[projection.PivotReferences.First().Index].PivotFieldId;
            foreach (int valueIndex in valueReferences)
            {
                string columnModalityId = valueColumns[valueIndex].valueFieldId;
                result.Add(columnModalityId, dimensionId);
            }
            return result;
        }
    }
}
