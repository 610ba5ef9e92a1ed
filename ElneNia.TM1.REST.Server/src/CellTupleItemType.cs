namespace ElneNia.TM1.REST.Server;

/// <summary>
///     What an item of a requested cell tuple stands for: one member, or the members of a subset.
/// </summary>
public enum CellTupleItemType
{
    Member,
    Subset
}
