/*
 * Parses an exportDimensions response. It reads the success and obsolete flags and builds one
 * AIDimension per output/dimensions/dimension node, with no separate output object in between.
 */
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomDimensions.Response;

public class AIDimensionResponse
{
    public AIDimensionResponse() { }

    public AIDimensionResponse(XmlNode response)
    {
        Success = response.Select("@success", false);
        Obsolete = response.Select("@obsolete", false);
        // When the output or dimensions element is absent, this gives an empty list rather than
        // null.
        Dimensions = response.SelectNodes("output/dimensions/dimension")?.OfType<XmlNode>().Select(x => new AIDimension(x)).ToList() ?? new(0);
    }

    public bool Success { get; set; }
    public bool Obsolete { get; set; }
    public List<AIDimension> Dimensions { get; set; }
}
