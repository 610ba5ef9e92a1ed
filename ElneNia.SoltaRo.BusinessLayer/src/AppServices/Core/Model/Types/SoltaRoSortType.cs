namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

/// <summary>
/// The type of sort which can be applied to a SoltaRo metadata query.
/// </summary>
public enum SoltaRoSortType
{
    /// <summary>
    /// No sort order is applied.
    /// </summary>
    None = 0,
    
    /// <summary>
    /// An alphabetical order is imposed.
    /// </summary>
    Alphabetical = 1,
    
    /// <summary>
    /// The underlying OLAP server's native order is imposed.
    /// </summary>
    OlapServerOrder = 2,
    
    /// <summary>
    /// The SoltaRo metadata's naturally defined order is imposed.
    /// </summary>
    SoltaRoOrder,
}
