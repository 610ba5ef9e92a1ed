namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

/// <summary>
/// This model encapsulates a subset's name and its scope, which is user-based or not.  User-based subsets
/// are referenced as "private".  It also identifies which alias is selected for retrieval.  An optional flag exists to
/// indicate if the subset exists in the underlying OLAP server.
/// </summary>
public class SubsetDefinition
{
    /// <summary>
    /// This name is the name of the SoltaRo subset.
    /// </summary>
    public string Name { get; set; }
    
    /// <summary>
    /// This flag indicates whether the SoltaRo subset is a user-based "private" subset or not.
    /// </summary>
    public bool IsPrivate { get; set; }
    
    /// <summary>
    /// This field contains the currently-selected alias on the SoltaRo subset.
    /// </summary>
    public string SelectedAlias { get; set; }
    
    /// <summary>
    /// This field indicates if the current subset exists on the underlying OLAP server.  It is initially
    /// true, but if OLAP server communications result in a deletion, this flag can be set to
    /// false, indicating that the subset should be destroyed.
    /// </summary>
    public bool ExistsInOLAPServer { get; set; }
}
