namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
///     A REST request run through an HTTPPost against the server.
/// </summary>
internal interface IRESTPostTask : IRESTTask, IPreferAsyncAware
{
    /// <summary>
    /// Null when the POST sends no body.
    /// </summary>
    HttpContent? RequestBody { get; }
}
