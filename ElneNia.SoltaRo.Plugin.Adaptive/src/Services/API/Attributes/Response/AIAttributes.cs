/*
 * Turns the XML of an exportAttributes response into objects. AIAttributesResponse reads the
 * success and obsolete flags and passes the output element to AIAttributesOutput, which builds one
 * AIAttribute per attributes/attribute node; each attribute then builds its AIAttributeValue tree
 * from nested attributeValue elements. Every field is read through Select with a default passed
 * in: -1 for numbers, an empty string for text and false for flags.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Attributes.Response;

public class AIAttribute
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public bool AutoCreate { get; set; }
    public bool KeepSorted { get; set; }
    public int DimensionId { get; set; }
    public int SeqNo { get; set; }
    public List<AIAttributeValue> AttributeValues;

    public AIAttribute() { }

    public AIAttribute(XmlNode node)
    {
        Id = node.Select("@id", -1);
        Name = node.Select("@name", "");
        Type = node.Select("@type", "");
        AutoCreate = node.Select("@autoCreate", false);
        KeepSorted = node.Select("@keepSorted", false);
        DimensionId = node.Select("@dimension-id", -1);
        SeqNo = node.Select("@seqNo", -1);
        // When no attributeValue children match, the list is empty rather than null, so callers
        // can iterate it without a null check.
        AttributeValues = node.SelectNodes("attributeValue")?.OfType<XmlNode>().Select(x => new AIAttributeValue(x)).ToList() ?? new(0);
    }
}

public class AIAttributesOutput
{
    public List<AIAttribute> Attributes;

    public AIAttributesOutput() { }

    /// <summary>
    /// Returns null when the response has no output element, so AIAttributesResponse.Output must be
    /// null-checked before use.
    /// </summary>
    public static AIAttributesOutput CreateInstance(XmlNode node)
    {
        if(node == null)
        {
            return null;
        }
        return new(node);
    }

    private AIAttributesOutput(XmlNode node)
    {
        Attributes = node.SelectNodes("attributes/attribute")?.OfType<XmlNode>().Select(x => new AIAttribute(x)).ToList() ?? new(0);
    }
}

public class AIAttributesResponse
{
    public AIAttributesResponse() { }

    public AIAttributesResponse(XmlNode node)
    {
        Success = node.Select("@success", false);
        Obsolete = node.Select("@obsolete", false);
        Output = AIAttributesOutput.CreateInstance(node.SelectSingleNode("output"));
    }

    public bool Success { get; set; }
    public bool Obsolete { get; set; }
    public AIAttributesOutput Output { get; set; }
}

public class AIAttributeValue
{
    public int Id { get; set; }
    public string Name { get; set; }
    public bool IsUncategorized { get; set; }
    public List<AIAttributeValue> AttributeValues;

    public AIAttributeValue() { }

    public AIAttributeValue(XmlNode node)
    {
        Id = node.Select("@id", -1);
        Name = node.Select("@name", "");
        IsUncategorized = node.Select("@isUncategorized", false);
        // Recurses for each nested attributeValue, so children of children produce a tree exactly
        // as deep as the XML nesting.
        AttributeValues = node.SelectNodes("attributeValue")?.OfType<XmlNode>().Select(x => new AIAttributeValue(x)).ToList() ?? new(0);
    }
}
