/*
 * Describes a disposable REST connection with its configuration, availability and connection
 * flags, credentials and a state-change event. It offers async GET, DELETE, POST and PATCH calls,
 * each with and without a cancellation token. POST and PATCH send an HttpContent body. Every call
 * returns the raw HttpResponseMessage, which is disposable, so the receiver reads its status and
 * disposes it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST
{
    public interface IConnection : IDisposable
    {
        IConnectionConfiguration Configuration { get; }
        bool Available { get; }
        bool Connected { get; }
        string Url { get; }
        void Refresh();
        void Reset(bool resetAuthentication = false);
        void ClearCredentials();
        void SetCredentials(string userName, string password);
        /// <summary>
        /// The event is a plain EventHandler, so a handler reads Available or Connected to learn
        /// the new state.
        /// </summary>
        event EventHandler ConnectionStateChanged;
        Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand);
        Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand, CancellationToken cancellationToken);
        Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand);
        Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand, CancellationToken cancellationToken);
        Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent);
        Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent, CancellationToken cancellationToken);
        Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent);
        Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent, CancellationToken cancellationToken);
    }
}
