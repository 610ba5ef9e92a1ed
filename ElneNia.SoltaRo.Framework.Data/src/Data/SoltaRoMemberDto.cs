namespace ElneNia.SoltaRo.Framework.Data.Data;

/// <summary>
/// This model represents an external SoltaRo member that has
/// been loaded as per the contents of its container's subsets.
/// </summary>
public class SoltaRoMemberDto
{
    /// <summary>
    /// The member's name.
    /// </summary>
    public string Name { get; set; }
    
    /// <summary>
    /// The member's alias.
    /// </summary>
    public string DisplayName { get; set; }
    
    /// <summary>
    /// The member's level in its hierarchy (0 for a leaf).
    /// </summary>
    public int Level { get; set; }

    /// <summary>
    /// The member's attribute values keyed by attribute name.
    /// </summary>
    public Dictionary<string, string> AttributeValues { get; set; }
}
