/*
 * Carries an Anaplan dimension value in plain properties for saving, including the cached member
 * names and the ids they belong to, so AnaplanValueModel can be rebuilt without a provider call.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Parameters.SaveModel;

public class SaveAnaplanValueModel : ISaveParameterValueModel
{
    public string SerializedName => nameof(SaveAnaplanValueModel);

    public string WorkspaceId { get; set; }
    public string ModelId { get; set; }
    public long ModuleId { get; set; }
    public long DimensionId { get; set; }
    public List<long> MemberIds { get; set; }
    public List<string> CachedMemberNames { get; set; }
    public List<long> CachedMemberIds { get; set; }

    /// <summary>
    /// Used by the object initializer in AnaplanValueModel.GetSaveModel.
    /// </summary>
    public SaveAnaplanValueModel()
    {
    }

    public SaveAnaplanValueModel(string workspaceId, string modelId, long moduleId, long dimensionId, List<long> memberIds)
    {
        WorkspaceId = workspaceId;
        ModelId = modelId;
        ModuleId = moduleId;
        DimensionId = dimensionId;
        MemberIds = [.. memberIds];
    }

    /// <summary>
    /// The value as AnaplanValueModel.ParseImport reads it: workspace:model:module:dimension:ids.
    /// </summary>
    public string GetValue()
    {
        // A null MemberIds becomes an empty last field, e.g. "w:m:12:34:", which ParseImport reads
        // as no members.
        return $"{WorkspaceId}:{ModelId}:{ModuleId}:{DimensionId}:{string.Join(";", MemberIds ?? [])}";
    }
}
