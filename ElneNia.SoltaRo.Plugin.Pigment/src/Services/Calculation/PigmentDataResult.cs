/*
 * Holds one table-view data response and provides lookups over its pivot columns. Newtonsoft fills
 * the public properties, and ParseArraysStoredAsObjects then rebuilds ModalityIdsByDimensionId and
 * ValueColumns from the raw JSON. Parse runs after that because it reads ModalityIdsByDimensionId.
 * Parse copies modality id lists onto the pivot columns, which lets PivotColumn translate between
 * member ids and positions. The two lookup methods each build a dictionary on first use and reuse
 * it afterwards. The nested classes mirror the shapes found in the response.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation
{
    public class PigmentDataResult
    {
        /// <summary>
        /// Lookup caches that stay null until the first call of the matching lookup. After that
        /// they are never rebuilt, so a later change to PivotColumns does not reach them.
        /// </summary>
        private Dictionary<string, PivotColumn>? _pivotColumnDimensionIdMap;
        private Dictionary<string, PivotColumn>? _pivotColumnPivotIdMap;

        /// <summary>
        /// Maps a dimension id to its modality ids. Parse reads it to fill the modality list of
        /// each Dimension column.
        /// </summary>
        public Dictionary<string, List<string>> ModalityIdsByDimensionId { get; set; }

        public List<string> ScenarioModalityIds { get; set; }

        public bool IsIncomplete { get; set; }

        public List<PivotColumn> PivotColumns { get; set; }

        public List<object> CorrelatedPivotGroups { get; set; }

        public List<ValueColumn> ValueColumns { get; set; }

        public List<Projection> Projections { get; set; }

        public List<ScopedWriteAccessDatum> ScopedWriteAccessData { get; set; }

        public List<object> DisabledFeatures { get; set; }

        public void ParseArraysStoredAsObjects(string result)
        {
            try
            {
                // The text is parsed into an untyped token, written back out and parsed as a
                // JObject. A response whose root is not a JSON object fails here.
                var obj = JObject.Parse(JsonConvert.DeserializeObject(result).ToString());
                var keys = obj["modalityIdsByDimensionId"].Children().ToList();
                ModalityIdsByDimensionId = new Dictionary<string, List<string>>();
                foreach (var key in keys)
                {
                    var values = new List<string>();
                    // Each property value is an array whose elements are read as strings, so
                    // {"d1":["a","b"]} gives ModalityIdsByDimensionId["d1"] = ["a","b"].
                    foreach (var value in obj["modalityIdsByDimensionId"][((JProperty)key).Name].Values<string>())
                    {
                        values.Add(value);
                    }


                    ModalityIdsByDimensionId[((JProperty)key).Name] = values;
                }

                // The list is replaced outright. ValueLayerIndex, ValueReferenceIndex and
                // ValueReferenceStatus are not read here and keep their defaults.
                ValueColumns = new List<ValueColumn>();
                var valueColumnArray = obj["valueColumns"].Children().ToList();
                foreach (var valueColumn in valueColumnArray)
                {

                    var partitionedFormulaId = valueColumn["partitionedFormulaId"];
                    var valueByModalityId = partitionedFormulaId["valueByModalityId"];
                    // Only the first property of valueByModalityId is kept, so
                    // {"m1":"v1","m2":"v2"} gives ModalityId "m1" and ValueId "v1". An empty
                    // object leaves First null and the next line throws.
                    var firstValueByModalityId = (JProperty)valueByModalityId.First;
                    ValueByModalityId parsedValueByModalityId =
                        new ValueByModalityId { ModalityId = firstValueByModalityId.Name, ValueId = firstValueByModalityId.Value.Value<string>() };


                    PartitionedFormulaId parsedPartitionedFormulaId =
                        new PartitionedFormulaId
                        {
                            PivotFieldId = partitionedFormulaId["pivotFieldId"].Value<string>(), ValueByModalityId = parsedValueByModalityId,
                            IsPartitioned = partitionedFormulaId["isPartitioned"].Value<bool>()
                        };

                    ValueColumn parsedValueColumn = new ValueColumn
                    {
                        sourceId = valueColumn["sourceId"].Value<string>(), valueFieldId = valueColumn["valueFieldId"].Value<string>(), valueType = valueColumn["valueType"].Value<string>(),
                        partitionedFormulaId = parsedPartitionedFormulaId,
                    };

                    ValueColumns.Add(parsedValueColumn);
                }


            }
            catch (Exception ex)
            {
                // A missing key, a wrong token type or a null dereference anywhere above is
                // rethrown here with the original exception as the inner one.
                throw new Exception("Unable to parse Pigment data response", ex);
            }
        }

        public PivotColumn GetPivotColumn(int index)
        {
            // Plain positional access, so an index outside PivotColumns throws
            // ArgumentOutOfRangeException.
            return this.PivotColumns[index];
        }

        public PivotColumn GetPivotColumnByPivotId(string pivotFieldId)
        {
            if (_pivotColumnPivotIdMap == null)
                _pivotColumnPivotIdMap = PivotColumns.ToDictionary(x => x.PivotFieldId, x => x);


            var pivotColumn = _pivotColumnPivotIdMap.GetValueOrDefault(pivotFieldId);
            // GetValueOrDefault returns null for an unknown id, and that null is turned into an
            // exception naming the id.
            if (pivotColumn == null)
                throw new Exception($"Missing pivotColumn {pivotFieldId} ");

            return pivotColumn;
        }

        public PivotColumn GetPivotColumnByDimensionId(string dimensionId)
        {
            if (_pivotColumnDimensionIdMap == null)
                _pivotColumnDimensionIdMap = PivotColumns.ToDictionary(x => x.Kind == "VirtualDimension" ? "Scenario" : x.TargetDimensionId, x => x);

            var pivotColumn = _pivotColumnDimensionIdMap.GetValueOrDefault(dimensionId);
            if (pivotColumn == null)
                throw new Exception($"Missing pivotColumn {dimensionId} ");

            return pivotColumn;
        }

        /// <summary> Parse the return Json and assign the model id array by dimension </summary>
        public void Parse()
        {
            // Columns whose Kind is neither Dimension nor VirtualDimension keep whatever
            // ModalityIds they already have.
            foreach (var pivotColumn in this.PivotColumns)
            {
                if (pivotColumn.Kind == "Dimension")
                {
                    if (pivotColumn.TargetDimensionId == null)
                        throw new ApplicationException("TargetDimensionId is null - " + JsonConvert.SerializeObject(this));
                    // The indexer throws KeyNotFoundException when the dimension has no entry. The
                    // column receives the same list instance as the dictionary.
                    pivotColumn.ModalityIds = this.ModalityIdsByDimensionId[pivotColumn.TargetDimensionId];
                }
                else if (pivotColumn.Kind == "VirtualDimension")
                {
                    // Every VirtualDimension column shares the single ScenarioModalityIds list.
                    pivotColumn.ModalityIds = ScenarioModalityIds;
                }
            }
        }

        public class GroupingPath
        {
            public int PivotIndex { get; set; }

            public int Modality { get; set; }
        }

        public class Line
        {
            public List<int> Pivots { get; set; }

            public List<Value> Values { get; set; }

            public List<string> Layers { get; set; }
        }

        public class Dimension
        {
            public string Id { get; set; }

            public List<string> ModalityIds { get; set; }
        }

        public class OrderedModality
        {
            public List<GroupingPath> GroupingPath { get; set; }

            public List<int> Modalities { get; set; }

            public bool HasNullModality { get; set; }
        }

        public class PartitionedFormulaId
        {
            public string PivotFieldId { get; set; }

            public ValueByModalityId ValueByModalityId { get; set; }

            public bool IsPartitioned { get; set; }
        }

        public class PivotColumn
        {
            public string? PivotFieldId { get; set; }

            public string Kind { get; set; }

            public string? TargetDimensionId { get; set; }

            public List<object> FallbackTargetDimensionIds { get; set; }

            public List<OrderedModality> OrderedModalities { get; set; }

            public List<string> ModalityIds { get; set; }

            public string? GetElementByIndex(int index)
            {
                // Translates a position into a member id and throws ArgumentOutOfRangeException
                // when the index is outside ModalityIds.
                return ModalityIds[index];
            }

            public int GetElementIndex(string memberId)
            {
                // IndexOf does a linear search and returns the first match. A missing member
                // becomes an exception naming the member and the dimension.
                var result = ModalityIds.IndexOf(memberId);
                if (result == -1)
                    throw new Exception($"Missing element {memberId} in dimension {TargetDimensionId}");
                return result;
            }

            public string? GetDimensionIdOrScenario()
            {
                // Mirrors the key choice in GetPivotColumnByDimensionId, so this method's result
                // can be used as the key for that lookup.
                if (Kind == "VirtualDimension")
                    return "Scenario";
                return TargetDimensionId;
            }
        }

        public class PivotReference
        {
            public int Index { get; set; }

            public List<int> Modalities { get; set; }
        }

        public class Projection
        {
            public List<PivotReference> PivotReferences { get; set; }

            public List<ValueReference> ValueReferences { get; set; }

            public List<int> ValueLayerIndices { get; set; }

            public List<Line> Lines { get; set; }
        }

        public class Scope
        {
            public int ValueIndex { get; set; }

            public string PartitioningPivotFieldId { get; set; }

            public string PartitionModalityId { get; set; }
        }

        public class ScopedWriteAccessDatum
        {
            public List<Scope> Scopes { get; set; }

            public List<object> PivotFieldIds { get; set; }

            public bool DefaultValue { get; set; }

            public List<object> Overrides { get; set; }
        }

        public class Value
        {
            public string Type { get; set; }

            public double decimalValue { get; set; }
        }

        public class ValueByModalityId
        {
            public string ModalityId { get; set; }

            public string ValueId { get; set; }
        }

        public class ValueColumn
        {
            public string valueFieldId { get; set; }

            public string valueType { get; set; }

            public string sourceId { get; set; }

            public PartitionedFormulaId partitionedFormulaId { get; set; }

            public int ValueLayerIndex { get; set; }

            public int ValueReferenceIndex { get; set; }

            public string ValueReferenceStatus { get; set; }
        }

        public class ValueReference
        {
            public int index { get; set; }

            public string status { get; set; }
        }
    }
}
