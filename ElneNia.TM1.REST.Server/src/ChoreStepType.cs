namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The kind of object a chore step runs.
/// </summary>
public enum ChoreStepType
{
    Process
}
