namespace ElneNia.TM1.REST.Server;

/// <summary>
///     How a chore commits its steps; the values are the server's codes.
/// </summary>
public enum ChoreExecutionMode
{
    SingleCommit = 0,
    MultipleCommit = 1
}
