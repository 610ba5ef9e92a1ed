/*
 * Gives delete tasks one Execute that sends the stored query path through the connection's delete
 * call and returns the raw response. Derived types pass in the logger, connection, id and query,
 * which are stored unchecked, so a null connection surfaces only when Execute runs.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Exceptions;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    /// <summary>
    /// Sends a DELETE for the query path through the connection, logging the call and rethrowing
    /// any failure.
    /// </summary>
    public abstract class RESTDeleteTaskBase
        : IRESTDeleteTask
    {
        private readonly ILogger _logger;

        protected RESTDeleteTaskBase(ILogger logger, IConnection connection, string id, string query)
        {
            _logger = logger;
            Connection = connection;
            Id = id;
            Query = query;
        }

        public IConnection Connection { get; }
        public string Id { get; }

        public string Query { get; }

        /// <summary>
        /// A missing connection is logged and thrown before any request is attempted.
        /// </summary>
        public async Task<HttpResponseMessage> Execute(CancellationToken cancelToken = default)
        {
            if (Connection == null)
            {
                var message = $"The connection specified for task '{Id}' and command '{Query}' cannot be null.";
                _logger.LogError(message);
                throw new NullConnectionException(message);
            }

            try
            {
                _logger.LogDebug($"Executing REST command '{Query}' for task '{Id}'.");
                // ConfigureAwait(false) lets the method resume on any thread rather than on the
                // caller's captured context.
                var response = await Connection
                    .ExecuteDeleteCommandAsync(Query, cancelToken)
                    .ConfigureAwait(false);

                _logger.LogDebug($"Finished executing REST query '{Query}' for task '{Id}'.");
                // The status code is not checked here, so an error status still comes back as a
                // normal return.
                return response;
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, $"Exception retrieving Http response: '{exception}");
                // Only HttpRequestException is wrapped, as ConnectionFailedException with the
                // original inside. Cancellation and every other exception leave through throw;,
                // which keeps the original stack trace.
                if (exception is HttpRequestException)
                    throw new ConnectionFailedException("An error occurred trying to connect to the REST server.", exception);
                throw;
            }
        }
    }
}
