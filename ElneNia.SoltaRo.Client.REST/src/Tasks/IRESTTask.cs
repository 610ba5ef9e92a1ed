/*
 * A REST command bound to a connection, with an id and a query, executed asynchronously to yield
 * the raw HTTP response.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using ElneNia.SoltaRo.Client.REST.Connections;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public interface IRESTTask
    {
        IConnection Connection { get; }

        String Id { get; }

        String Query { get; }

        Task<HttpResponseMessage> Execute(CancellationToken cancelToken);
    }
}
