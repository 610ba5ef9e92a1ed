/*
 * Pairs an element attribute's name with the attribute type it was mapped to.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Services.Metadata.Model;

public class AttributeInfo
{
    public string Name { get; set; }
    public AttributeTypes Type { get; set; }
}
