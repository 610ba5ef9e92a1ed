using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;

/// <summary>
/// Represents metadata information specific to journal entries within a cube configuration.
/// </summary>
public class CubeJEMetadata : ISerializableType
{
    /// <summary>
    /// <inheritdoc cref="ISerializableType"/>
    /// </summary>
    public string SerializedName => "CubeJEMetadata";

    /// <summary>
    /// The decimal points that the <c>JE</c> measure should be rounded to
    /// </summary>
    public int JEPrecision { get; set; } = 2;

    /// <summary>
    /// Default name for AuditQ to post JE Adjustments
    /// <br/>
    /// Examples include ADJUST and ADJ
    /// </summary>
    public string SuffixDefinition { get; set; } = "JE";

    /// <summary>
    /// Default attribute to reference the JE Code.
    /// </summary>
    public string JECodeAttribute { get; set; } = "JECode";
}
