namespace ElneNia.TM1.REST.Server;

/// <summary>
///     An object that knows whether it has been changed.
/// </summary>
public interface ITrackChanges
{
    /// <summary>
    /// True once any tracked value differs from what was loaded.
    /// </summary>
    bool Changed { get; }
}
