namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V3_8;

/// <summary>
/// Attribute name and type from the older save format.
/// </summary>
public class AttributeDefinitionDto
{
    public string Name { get; set; }

    public AttributeType Type { get; set; }
}
