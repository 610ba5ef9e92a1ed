/*
 * Contract for a disposable connection to the REST server. It tracks availability and login state
 * and sends GET, DELETE, POST and PATCH commands relative to the server URL, each with an optional
 * cancellation token.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;

namespace ElneNia.SoltaRo.Client.REST.Connections
{
    public interface IConnection : IDisposable
    {
        IConnectionConfiguration Configuration { get; }

        /// <summary>
        /// In BearerTokenClientConnection, reading this may send a test request.
        /// </summary>
        bool Available { get; }

        /// <summary>
        /// In BearerTokenClientConnection, true only when available and holding a login token.
        /// </summary>
        bool Connected { get; }

        string Url { get; }

        void Refresh();

        /// <summary>
        /// resetAuthentication also drops the stored credentials.
        /// </summary>
        void Reset(bool resetAuthentication = false);

        void ClearCredentials();

        void SetCredentials(string userName, string password);

        Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand);

        Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand, CancellationToken cancellationToken);

        Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand);

        Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand, CancellationToken cancellationToken);

        Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent);

        Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent,
            CancellationToken cancellationToken);

        Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent);

        Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent,
            CancellationToken cancellationToken);
    }
}
