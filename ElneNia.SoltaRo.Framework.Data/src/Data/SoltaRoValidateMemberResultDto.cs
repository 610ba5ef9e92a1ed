namespace ElneNia.SoltaRo.Framework.Data.Data;

/// <summary>
/// This model represents the result of a member validation.  Given an arbitrary member name that might be an alias,
/// validation allows for the retrieval of the (ODBC or compatible) member name residing in the underlying SoltaRo element.
/// </summary>
public class SoltaRoValidateMemberResultDto
{
    /// <summary>
    /// The name of the SoltaRo dimension that contains the member.  It can reside within a SoltaRo subset as well.
    /// </summary>
    public string DimensionName { get; set; }
    
    /// <summary>
    /// The member that is now validated.
    /// </summary>
    public SoltaRoMemberDto ValidatedMember { get; set; }
    
    /// <summary>
    /// The original, passed in member reference ID.  This is useful for batch-oriented querying.
    /// </summary>
    public string OriginalReferenceId { get; set; }
    
    /// <summary>
    /// Whether the input member is valid and the output is usable (i.e. think "CellIsEmpty()).
    /// </summary>
    public bool IsValid { get; set; }
}
