namespace ElneNia.TM1.REST.Server.Enums;

/// <summary>
///     The mode to use when scanning the TM1 Server via Remote Server Manager.
/// </summary>
public enum TopScanMode
{
    /// <summary>
    ///     Scan for thread metrics only.
    /// </summary>
    Threads = 1,

    /// <summary>
    ///     Scan for sandbox metrics only.
    /// </summary>
    Sandboxes = 2,

    /// <summary>
    ///     Scan for sandbox queue metrics
    /// </summary>
    SandboxQueueMetrics = 3
}
