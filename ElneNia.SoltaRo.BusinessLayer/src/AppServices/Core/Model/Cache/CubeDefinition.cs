namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

/// <summary>
/// This model represents a SoltaRo cube's metadata.  It has a unique name and dimension names, along with
/// security details for its caller.  It also has a flag to indicate whether it exists in the underlying
/// OLAP server, which may not itself be relevant to the caller or SoltaRo metadata.
/// </summary>
public class CubeDefinition
{
    /// <summary>
    /// Initializes a new instance of a cube definition.
    /// </summary>
    public CubeDefinition()
    {
        // The dimension name list starts empty so that a cube definition can be cached before its
        // dimensions are known, and readers can enumerate it without a null check.
        this.CubeDimensionNames = [];
    }
    
    /// <summary>
    /// The cube's name.  Please note that the OLAP server and SoltaRo do not require cube names
    /// to be unique.
    /// </summary>
    public string Name { get; set; }
    
    /// <summary>
    /// The console user's dimension names for the cube.  These are typically naturally ordered,
    /// but this is acceptable so that the clients have metadata access without necessitating
    /// additional operations.
    /// </summary>
    public List<string> CubeDimensionNames { get; set; }
    
    /// <summary>
    /// This flag indicates whether the calling user has read access to the underlying cube.
    /// </summary>
    public bool CanRead { get; set; }
    
    /// <summary>
    /// This flag indicates whether the calling user has write access to the underlying cube.
    /// </summary>
    public bool CanWrite { get; set; }
    
    /// <summary>
    /// This flag is initially true but can be falsified if metadata synchronization detects
    /// that the underlying OLAP server object no longer exists.
    /// </summary>
    public bool ExistsInOLAPServer { get; set; }
}
