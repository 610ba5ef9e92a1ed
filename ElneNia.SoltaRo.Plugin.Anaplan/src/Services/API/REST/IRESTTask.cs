/*
 * Describes one request with an id and query text, bound to a connection and run by Execute with a
 * cancellation token.
 */
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST
{
    public interface IRESTTask
    {
        IConnection Connection { get; }
        string Id { get; }
        string Query { get; }
        Task<HttpResponseMessage> Execute(CancellationToken cancelToken);
    }
}
