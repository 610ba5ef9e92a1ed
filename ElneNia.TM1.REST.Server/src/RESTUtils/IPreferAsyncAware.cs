namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
///     Interface implemented by any implementors of IRESTTask that have insight into how best to execute an Async call,
///     vs a synchronous one. This allows a caller to execute either sync or async, but have the hint of which one is best for
///     the current state of the object.
/// </summary>
internal interface IPreferAsyncAware
{
    /// <summary>
    /// SendAsync is a hint; callers may still pick the synchronous path. The polling interval is
    /// used only when sending async.
    /// </summary>
    bool SendAsync { get; set; }
    TimeSpan AsyncPollingInterval { get; set; }
}
