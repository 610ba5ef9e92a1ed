using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;

/// <summary>
/// IC Elim metadata for company dimension members
/// </summary>
public class DimensionICElimsMetadata : ISerializableType
{
    /// <summary>
    /// <inheritdoc cref="ISerializableType"/>
    /// </summary>
    public string SerializedName => "DimensionICElimsMetadata";
    
    /// <summary>
    /// Subset used to retrieve ICPartners
    /// </summary>
    public string Subset { get; set; }

    /// <summary>
    /// Indicates if the ICPartner is required, or will default to the NoMatch action
    /// </summary>
    public bool MustMatch { get; set; }

    /// <summary>
    /// The <c>NoMatchAction</c> when the ICPartner is required but not populated.
    /// <br/>
    /// If blank, will flag the posting as an error
    /// </summary>
    public string NoMatchReadParent { get; set; }

    /// <summary>
    /// The <c>NoMatchAction</c> that will be set on the JournalRecord when the ICPartner is optional
    /// </summary>
    public string NoMatchPostMember { get; set; }
}
