namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

/// <summary>
/// This model represents the SoltaRo user's metadata.  It has a unique name, user display name,
/// security details for its caller, it's a flag to indicate whether it exists in the underlying
/// OLAP server, which may not be themselves relevant to the caller or SoltaRo metadata.
/// </summary>
public class UserDefinition
{
    /// <summary>
    /// The user's name.  This is generally unique but may request a reference from a particular identity
    /// publisher on the OLAP server.
    /// </summary>
    public string Name { get; set; }
    
    /// <summary>
    /// The user's display name, which may diverge from the user Id (i.e. TM1Admin, with display name IBM TM1 Administrator).
    /// </summary>
    public string DisplayName { get; set; }
    
    /// <summary>
    /// This flag indicates whether the console user has OLAP admin access.
    /// </summary>
    public bool IsOLAPAdmin { get; set; }
    
    /// <summary>
    /// This flag indicates whether the console user has OLAP data admin access.
    /// </summary>
    public bool IsOLAPDataAdmin { get; set; }
    
    /// <summary>
    /// This flag indicates whether the console user has OLAP security admin access.
    /// </summary>
    public bool IsOLAPSecurityAdmin { get; set; }
    
    /// <summary>
    /// This flag indicates whether the user exists in the underlying OLAP server.
    /// </summary>
    public bool ExistsInOLAPServer { get; set; }
}
