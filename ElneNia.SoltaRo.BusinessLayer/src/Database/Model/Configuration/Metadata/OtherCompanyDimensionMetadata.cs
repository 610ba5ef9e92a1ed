using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;

/// <summary>
/// Encapsulates metadata related to a company dimension.
/// </summary>
public class OtherCompanyDimensionMetadata : ISerializableType
{
    /// <summary>
    /// SerializedName is fixed; changing it would stop metadata saved under the old name from being
    /// matched to this type.
    /// </summary>
    public string SerializedName => "OtherCompanyDimensionMetadata";
    /// <summary>
    /// The name of the Dimension the parent contributed to
    /// </summary>
    public string DimensionName { get; set; }
}
