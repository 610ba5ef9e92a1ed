/*
 * A REST task carrying an optional request body, with async-preference settings.
 */
namespace ElneNia.TM1.REST.Server.RESTUtils;

internal interface IRESTPatchTask : IRESTTask, IPreferAsyncAware
{
    HttpContent? RequestBody { get; }
}
