namespace ElneNia.SoltaRo.Framework.Data.Data;

/// <summary>
/// This model represents a query to validate an input member, i.e. convert a possible alias into a raw member name
/// validated inside a subset or dimension context.
/// </summary>
public class SoltaRoValidateMemberQueryDto
{
    /// <summary>
    /// The name of the SoltaRo dimension to consider.  If this is not provided, the subset name must be provided.  If both
    /// are provided, the dimension name is used to scope the subset.
    /// </summary>
    public string DimensionName { get; set; }
    
    /// <summary>
    /// The name of the SoltaRo subset to consider.  If this is not provided, the dimension name must be provided.  If both
    /// are provided, the dimension name is used to scope the subset.
    /// </summary>
    public string SubsetName { get; set; }
    
    /// <summary>
    /// This member name might not be valid; it could be an alias and not a raw cube member name.  It is used to reference the
    /// underlying member in either the targeted subset or dimension.
    /// </summary>
    public string MemberName { get; set; }
    
    /// <summary>
    /// This is an optional reference ID passed in and then passed back out.
    /// </summary>
    public string ReferenceId { get; set; }
}
