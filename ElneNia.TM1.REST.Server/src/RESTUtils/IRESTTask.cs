namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
///     Any task that runs against the REST API - either an HTTP Get or and HTTP Post, etc.
/// </summary>
internal interface IRESTTask : IDisposable
{
    RESTConnection Connection { get; }
    string? Id { get; set; }
    string? RESTQuery { get; set; }
    bool DisableETags { get; set; }
    HttpResponseMessage? ResponseMessage { get; }
    string? ResponseContent { get; }
    Exception? ResponseException { get; }
    RestErrorMessage? ResponseErrorMessage { get; }
    /// <summary>
    /// Set whether the call succeeded or failed; check ResponseException or ResponseErrorMessage to
    /// tell which.
    /// </summary>
    bool ResponseIsComplete { get; }
    /// <summary>
    /// Run before ExecuteTask so that an incomplete task is never sent.
    /// </summary>
    bool ValidateTask();
    Task ExecuteTask(RESTConnection connection, CancellationToken cancelToken);
    /// <summary>
    /// Reset clears all state so the task can run again.
    /// </summary>
    void Reset();
    /// <summary>
    /// ClearResponseCache drops only the stored response.
    /// </summary>
    void ClearResponseCache();
}
