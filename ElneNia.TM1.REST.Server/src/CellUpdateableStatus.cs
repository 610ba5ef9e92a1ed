namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The server's Updateable flags of a cell: each set flag is a reason the cell can not be
///     written, so 0 is a writable cell (see Cell.IsUpdateSupported).
/// </summary>
[Flags]
public enum CellUpdateableStatus
{
    Updateable = 0,
    ReadOnly = 1,
    RuleDerived = 2
}
