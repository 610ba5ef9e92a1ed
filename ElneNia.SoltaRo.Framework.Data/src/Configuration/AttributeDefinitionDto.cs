/*
 * Carries an attribute's name together with its AttributeType.
 */
namespace ElneNia.SoltaRo.Framework.Data.Configuration;

public class AttributeDefinitionDto
{
    public string Name { get; set; }

    public AttributeType Type { get; set; }
}
