/*
 * Builds the response element subtype for an XML element node, choosing it by which attribute the
 * node carries.
 */
using ElneNia.Utils.Static;
using System;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Response;

public class AIBaseElement
{
    public static AIBaseElement CreateInstance(XmlNode node)
    {
        // The id check comes first, so a node with both attributes becomes AIElement, and a node
        // with neither throws.
        if (!String.IsNullOrEmpty(node.Select("@id", "")))
        {
            return new AIElement(node);
        }

        if (!String.IsNullOrEmpty(node.Select("@complex-type", "")))
        {
            return new AITimeElement(node);
        }

        throw new Exception($"Unable to create AIBaseElement '{node.OuterXml}'");
    }
}
