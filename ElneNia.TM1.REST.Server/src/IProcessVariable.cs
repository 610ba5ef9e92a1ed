namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A data source variable of a TI process.
/// </summary>
public interface IProcessVariable
{
    string Name { get; set; }
    ProcessVariableType VariableType { get; set; }
    int Position { get; set; }
}
