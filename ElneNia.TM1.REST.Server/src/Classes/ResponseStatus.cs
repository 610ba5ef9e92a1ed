namespace ElneNia.TM1.REST.Server.Classes;

/// <summary>
///     The outcome of an update that the server validates (a rule, a process, a chore): whether it
///     succeeded, the server's message, and the object's text before the update.
/// </summary>
public class ResponseStatus
{
    public ResponseStatus(bool success, string message, string original)
    {
        Success = success;
        Message = message;
        Original = original;
    }

    public bool Success { get; }

    public string Message { get; }

    public string Original { get; }
}
