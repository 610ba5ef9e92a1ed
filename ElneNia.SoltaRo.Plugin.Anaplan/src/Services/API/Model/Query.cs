using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model;

// Bodies of the module query (axes in, paged cells out) and of the write-back mutation.

/// <summary>
/// The axes in page, row, column order.
/// </summary>
public class ModuleQueryRequest
{
    [JsonProperty("axes")] public List<ModuleQueryAxis> Axes { get; set; }
}

/// <summary>
/// The dimensions of one axis, and for each of them, at the same index, the members asked for.
/// </summary>
public class ModuleQueryAxis
{
    [JsonProperty("dimensions")] public List<string> Dimensions { get; set; }
    [JsonProperty("memberTuples")] public List<List<string>> MemberTuples { get; set; }
}

public class ModuleQueryResult
{
    [JsonProperty("queryId")] public string QueryId { get; set; }
}

public class ModuleQueryStatus
{
    [JsonProperty("statusCode")] public QueryCode StatusCode { get; set; }
}

/// <summary>
/// One page of query cells; Index counts row by row, the column varying fastest.
/// </summary>
public class GetModuleQueryDataResult
{
    [JsonProperty("items")] public List<ModuleQueryDataItem> Items { get; set; }
}

public class ModuleQueryDataItem
{
    [JsonProperty("index")] public int Index { get; set; }
    [JsonProperty("value")] public object Value { get; set; }
}

/// <summary>
/// Cells to write into one module: each change names one member per dimension, in the order of
/// Dimensions.
/// </summary>
public class PostMutationRequest
{
    [JsonProperty("dimensions")] public List<long> Dimensions { get; set; }
    [JsonProperty("changes")] public List<MutationChange> Changes { get; set; } = [];

    public PostMutationRequest(List<long> dimensions)
    {
        Dimensions = dimensions;
    }

    /// <summary>
    /// Throws when the cell's dimensions are not those of the module.
    /// </summary>
    public void AddChange(AnaplanCellTuple tuple, object value)
    {
        Changes.Add(new MutationChange { Members = tuple.GetMembersInDimensionOrder(Dimensions), Value = value });
    }
}

public class MutationChange
{
    [JsonProperty("members")] public List<long> Members { get; set; }
    [JsonProperty("value")] public object Value { get; set; }
}

public class PostMutationResult
{
    [JsonProperty("mutationId")] public string QueryId { get; set; }
}

public class PostMutationStatusResult
{
    [JsonProperty("statusCode")] public QueryCode StatusCode { get; set; }
}
