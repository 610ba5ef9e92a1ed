using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;

/// <summary>
/// Represents the metadata for a journal entry dimension, encapsulating properties that define its behavior
/// and configuration within the journal entry system.
/// </summary>
public class DimensionJEMetadata : ISerializableType
{
    /// <summary>
    /// <inheritdoc cref="ISerializableType"/>
    /// </summary>
    public string SerializedName => "DimensionJEMetadata";

    /// <summary>
    /// The subset used to reference account rollups to fetch IC pair relationships
    /// <br/>
    /// Example is <c>JE</c>
    /// </summary>
    public string Subset { get; set; } = "JE";

    /// <summary>
    /// Disables filtering when set to <c>false</c>. Applies to Contact or JE dimensions.
    /// </summary>
    public bool CanFilter { get; set; } = false;

    /// <summary>
    /// If populated, the account attribute key used to set the Subset Alias in the UI.
    /// This attribute will just be used to set the alias in the UI, and will use the original subset
    /// to fetch the account details.
    /// As examples, "4100" could be set to "GAAP_JE", or "1234" could be set to "TAX_JE", but would both use the "JE" subset
    /// to fetch their details
    /// </summary>
    public string? SubsetAliasOverride { get; set; } = null;

    /// <summary>
    /// This attribute defines a secondary lookup attribute used to fetch the account's starting balance for the pre-adjusted view.
    /// This is used in conjunction with the `SubsetAliasOverride` to allow accounts to use different starting balances in the pre-adjusted view.
    /// As examples, "4100" could be set to "GAAP_JE", and a "PreAdjLookupAttribute" could be defined as "GAAPStartingBalance" to
    /// fetch the value to be used as the starting balance in the pre-adjusted view.
    /// Another example could be "1234" could be set to "TAX_JE", and a "PreAdjLookupAttribute" could be defined as "TaxStartingBalance".
    /// </summary>
    public string? AlternatePreAdjLookupAttribute { get; set; } = null;
}
