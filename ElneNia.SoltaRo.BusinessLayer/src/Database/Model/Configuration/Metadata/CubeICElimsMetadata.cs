using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;

/// <summary>
/// Metadata for IC elims in a cube
/// </summary>
public class CubeICElimsMetadata : ISerializableType
{
    /// <summary>
    /// <inheritdoc cref="ISerializableType"/>
    /// </summary>
    public string SerializedName => "CubeICElimsMetadata";

    /// <summary>
    /// The type of tolerance used to determine which journals will initially be reversed
    /// </summary>
    public ICElimsToleranceType Type { get; set; }

    /// <summary>
    /// The tolerance for the following:
    /// <list type="table">
    /// <item>For Document IC Elims the <c>Amount</c> of Reporting Currency difference to allow before flagging an undocumented posting</item>
    /// <item>For IC Code IC Elims the <c>MemberTag</c> of the IC Code dimension to allow before flagging an undocumented posting</item>
    /// </list>
    /// </summary>
    public double Tolerance1 { get; set; } = 10;

    /// <summary>
    /// The tolerance for the following:
    /// <list type="table">
    /// <item>For Document IC Elims the percentage difference of Reporting Currency amount between <c>ICPartner</c> amounts to reverse elims on</item>
    /// <item>For IC Code IC Elims the percentage difference of Reporting Currency amount to reverse elims on</item>
    /// </list>
    /// </summary>
    public double Tolerance2 { get; set; }

    /// <summary>
    /// When the undocumented posting is sent to this group it will be subject to the Cube's Elims Suffix
    /// </summary>
    public string PostToGroup { get; set; }

    /// <summary>
    /// The attribute on the dimension to retrieve the IC Code.
    /// <br/>
    /// Required for <c>ICElimsToleranceType.ICCode</c> type
    /// </summary>
    public string ICCodeAttribute { get; set; } = null;

    /// <summary>
    /// Default name for AuditQ to reverse Elims on posting
    /// <br/>
    /// Examples include GenElims and ICE
    /// </summary>
    public string SuffixDefinition { get; set; } = "ICE";
}
