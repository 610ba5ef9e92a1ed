/*
 * Data classes that Newtonsoft.Json fills from the planning service's browse and refresh
 * responses. Each Get*Result wraps one list under its JSON property, and the item classes map the
 * id and name fields. Workspace and model ids are strings, while module, dimension, line item and
 * member ids are longs, so callers keep these two kinds of id apart. RefreshModuleResult carries a
 * task status with the stale objects to fetch. SupportedFeatures holds add-in version lists from
 * JSON beside two flags that are only ever set in code.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model;

// Bodies of the browse calls: workspaces, models, modules, dimensions, line items and members.

public class DataCenter
{
    [JsonProperty("name")] public string Name { get; set; }
}

public class Workspace
{
    /// <summary>
    /// A string id, unlike the long ids of modules, dimensions, line items and members.
    /// </summary>
    [JsonProperty("id")] public string ID { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    /// <summary>
    /// Names the data center that holds the workspace, the value AnaplanConnection's data-center
    /// constructor takes as its host.
    /// </summary>
    [JsonProperty("dataCenter")] public DataCenter DataCenter { get; set; }
}

public class AnaplanModel
{
    [JsonProperty("id")] public string ID { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
}

public class AnaplanModule
{
    [JsonProperty("id")] public long ID { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
}

public class Dimension
{
    [JsonProperty("id")] public long ID { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
}

/// <summary>
/// Has exactly the JSON shape of Dimension, since it adds no members.
/// </summary>
public class DimensionDetail : Dimension
{
}

public class LineItem
{
    [JsonProperty("id")] public long ID { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
}

public class DimensionMember
{
    [JsonProperty("id")] public long ID { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("label")] public string Label { get; set; }

    /// <summary>
    /// The label when the member has one, else its name.
    /// </summary>
    public string GetDisplay() => Label ?? Name;
}

/// <summary>
/// One member together with the dimension it belongs to.
/// </summary>
public class MemberSelection
{
    /// <summary>
    /// Carries no JSON attributes, so it is filled in code and not read from a response.
    /// </summary>
    public long DimensionId { get; set; }
    public string DimensionName { get; set; }
    public long MemberId { get; set; }
    public string MemberName { get; set; }
}

public class GetWorkspacesResult
{
    /// <summary>
    /// Like every list in these results, it is null when the response lacks the property.
    /// </summary>
    [JsonProperty("workspaces")] public List<Workspace> Workspaces { get; set; }
}

public class GetModelsResult
{
    [JsonProperty("models")] public List<AnaplanModel> Models { get; set; }
}

public class GetModulesResult
{
    [JsonProperty("modules")] public List<AnaplanModule> Modules { get; set; }
}

public class GetModuleDimensionsResult
{
    [JsonProperty("dimensions")] public List<Dimension> Dimensions { get; set; }
}

public class GetModuleLineItemsResult
{
    [JsonProperty("lineItems")] public List<LineItem> LineItems { get; set; }
}

public class GetDimensionMembersResult
{
    [JsonProperty("members")] public List<DimensionMember> Members { get; set; }
}

/// <summary>
/// Answer to a module refresh: Complete, or the stale objects to fetch before refreshing again.
/// </summary>
public class RefreshModuleResult
{
    [JsonProperty("statusCode")] public AsyncTaskStatus StatusCode { get; set; }
    /// <summary>
    /// Each entry names an object by id and resource type.
    /// </summary>
    [JsonProperty("staleObjects")] public List<StaleObject> StaleObjects { get; set; }
}

public class StaleObject
{
    [JsonProperty("id")] public long ID { get; set; }
    [JsonProperty("resourceType")] public ResourceType ResourceType { get; set; }
}

public class UserInformation
{
    [JsonProperty("id")] public string ID { get; set; }
    [JsonProperty("email")] public string Email { get; set; }
}

/// <summary>
/// Add-in versions the service supports, plus the backup and write-back feature flags.
/// </summary>
public class SupportedFeatures
{
    [JsonProperty("supported")] public List<AddInVersion> SupportedAddInVersions { get; set; }
    [JsonProperty("deprecated")] public List<AddInVersion> DeprecatedAddInVersions { get; set; }
    [JsonProperty("eol")] public List<AddInVersion> EolAddInVersions { get; set; }
    /// <summary>
    /// JsonIgnore keeps both flags out of JSON in both directions; they stay false unless code sets
    /// them.
    /// </summary>
    [JsonIgnore] public bool OfficeAddInBackupEnabled { get; set; }
    [JsonIgnore] public bool OfficeAddInWriteBackEnabled { get; set; }
}

public class AddInVersion
{
    [JsonProperty("version")] public string Version { get; set; }
}
