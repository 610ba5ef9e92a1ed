namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
///     A REST request run through an HTTP GET against the server.
/// </summary>
internal interface IRESTGetTask : IRESTTask, IPreferAsyncAware
{
}
