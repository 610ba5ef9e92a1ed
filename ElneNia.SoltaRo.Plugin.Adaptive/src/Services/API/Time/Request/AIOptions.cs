/*
 * Supplies the options element of a time export request; all three settings, including the leaf
 * stratum id, are written as int attributes.
 */
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Request;
public class AIOptions
{
    [XmlAttribute("includeAllLocales")]
    public int IncludeAllLocales { get; set; }
    [XmlAttribute("includeLegacyInformation")]
    public int IncludeLegacyInformation { get; set; }
    [XmlAttribute("leafStratumId")]
    public int LeafStratumId { get; set; }
}
