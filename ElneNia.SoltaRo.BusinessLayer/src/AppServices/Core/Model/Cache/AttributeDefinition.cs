using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

/// <summary>
/// This model represents an attribute definition for a given SoltaRo dimension member.
/// An attribute definition contains the name of the attribute and the definition of what data
/// model type the attribute's data type would prescribe.  This definition is used on the
/// client side to support use cases like edit boxes for strings, checkboxes for Booleans,
/// and others for ordinal size attributes.
/// </summary>
public class AttributeDefinition
{
    /// <summary>
    /// The attribute's name.
    /// </summary>
    public string Name { get; set; }
    
    /// <summary>
    /// The attribute's type.
    /// </summary>
    public CacheAttributeType Type { get; set; }
    
    /// <summary>
    /// This flag is initially true but can be falsified if metadata synchronization detects
    /// that the underlying OLAP server object no longer exists.
    /// </summary>
    public bool ExistsInOLAPServer { get; set; }
}
