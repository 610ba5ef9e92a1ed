namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
///     A REST request run through an HTTP DELETE against the server.
/// </summary>
internal interface IRESTDeleteTask : IRESTTask, IPreferAsyncAware
{
}
