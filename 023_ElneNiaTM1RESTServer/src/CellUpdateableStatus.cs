namespace ElneNia.TM1.REST.Server;

/// <summary>
///     Whether a cell can be written; the values are the server's Updateable codes.
/// </summary>
public enum CellUpdateableStatus
{
    Unknown = -10,
    ReadOnly = 0,
    Updateable = 1,
    RuleDerived = 2,
    VirtualLeaf = 3,
    LeafInRuleDerivedSliceset = 4
}
