namespace ElneNia.TM1.REST.Server;

/// <summary>
///     One item of a cell's tuple: a member or a user defined calculation.
/// </summary>
public interface ICellTupleItem
{
    string Name { get; }
    string QualifiedName { get; }
}
