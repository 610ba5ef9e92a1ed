/*
 * Holds security for one dimension: its name and a list of rules, each pairing an element id with
 * a security type.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;

public class DimensionSecurity
{
    public string DimensionName { get; set; }
    public List<ElementAccessRules> Access { get; set; }
    public DimensionSecurity() {}
}

public class ElementAccessRules
{
    public ElementAccessRules(){}

    /// <summary>
    /// Stores both arguments unchanged; the parameterless constructor leaves ElementId at 0.
    /// </summary>
    public ElementAccessRules(long elementId, ElementSecurityTypeEnum elementSecurityType)
    {
        ElementSecurityType = elementSecurityType;
        ElementId = elementId; 
    }

    public ElementSecurityTypeEnum ElementSecurityType { get; set; }
    public long ElementId { get; set; }
}
