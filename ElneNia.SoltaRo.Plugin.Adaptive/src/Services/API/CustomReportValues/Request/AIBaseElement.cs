/*
 * Defines the abstract element that a request tier holds: each subclass gives a key, a deep copy
 * and its own XML output. Two factories build elements, one from model elements resolved through
 * metadata and one from response-side elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;

public abstract class AIBaseElement
{

    /// <summary>
    /// Subclasses derive the key from their content: an id plus a rollup mode, or a bracketed,
    /// sorted list of child keys.
    /// </summary>
    public abstract String Key { get; protected set; }

    /// <summary>
    /// Requires a non-empty list, since First throws on an empty one. One element gives a plain
    /// element. For example, three elements give a rollup of three plain elements, each id resolved
    /// through the metadata.
    /// </summary>
    public static AIBaseElement CreateFromElements(AdaptiveMetadata metadata, List<Element> elements)
    {
        var singleElem = elements.First();
        if (elements.Count > 1)
        {
            return new AIRollupElement(
                elements.Select(x => new AIElement(x.GetIdForRequest(metadata), x.IsUncategorized)).ToList<AIBaseElement>()
            );
        }

        return new AIElement(singleElem.GetIdForRequest(metadata), singleElem.IsUncategorized);
    }

    public static AIBaseElement CreateInstance(Response.AIBaseElement responseElement)
    {
        if (responseElement is Response.AIElement concrete)
        {
            // A response rollup mode of "U" maps back to the uncategorized flag, which is the mode
            // AIElement writes.
            return new AIElement(concrete.Id, concrete.RollupMode == "U");
        }

        if (responseElement is Response.AITimeElement timeElement)
        {
            return new AITimeElement(
                timeElement.ComplexType,
                timeElement.AsOf,
                timeElement.StratumId);
        }
        
        // Any other response element type cannot be converted and throws.
        throw new Exception("Can not convert responseElement of type "+responseElement.GetType().Name);
    }
    
    public abstract AIBaseElement Clone();
    public abstract void Serialize(XmlWriter writer);

}
