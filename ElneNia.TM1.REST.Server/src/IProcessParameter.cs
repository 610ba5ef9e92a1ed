namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A parameter of a TI process.
/// </summary>
public interface IProcessParameter
{
    ProcessVariableType Type { get; }
    string Name { get; set; }
    string Prompt { get; set; }
    object Value { get; set; }
}
