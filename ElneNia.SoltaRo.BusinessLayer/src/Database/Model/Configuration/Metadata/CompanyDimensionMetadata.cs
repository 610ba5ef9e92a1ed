/*
 * Names the company dimension and the attributes that hold its functional currency and elimination
 * company; only the elimination company attribute has a default.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;

/// <summary>
/// Encapsulates metadata information for a company dimension.
/// </summary>
public class CompanyDimensionMetadata : ISerializableType
{
    public string SerializedName => "CompanyDimensionMetadata";
    public string DimensionName { get; set; }
    /// <summary>
    /// Has no default and stays null until set.
    /// </summary>
    public string FunctionalCurrencyAttribute { get; set; }
    public string EliminationCompanyAttribute { get; set; } = "EliminationCompany";
}
