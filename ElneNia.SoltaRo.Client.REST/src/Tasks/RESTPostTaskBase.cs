/*
 * Base for REST POST tasks that holds a connection, task id, query and request body, and whose
 * Execute sends that body through the connection's ExecutePostCommandAsync. A null connection is
 * logged and raised as NullConnectionException before any request is made. An HttpRequestException
 * from the call is wrapped in ConnectionFailedException, and any other exception is logged at
 * debug level and rethrown unchanged.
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
    /// Sends a POST with the body supplied at construction.
    /// </summary>
    public abstract class RESTPostTaskBase
        : IRESTPostTask
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Arguments are stored as given with no checks, so a null connection only surfaces when
        /// Execute runs.
        /// </summary>
        protected RESTPostTaskBase(ILogger logger, IConnection connection, string id, string query, HttpContent requestBody)
        {
            _logger = logger;
            Connection = connection;
            Id = id;
            Query = query;
            RequestBody = requestBody;
        }

        public IConnection Connection { get; }
        public string Id { get; }

        public string Query { get; }

        /// <summary>
        /// Fails fast on a null connection, then passes the stored body through unchanged; its
        /// content type was set when it was built.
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
                _logger.LogDebug($"Executing REST POST command '{Query}' for task '{Id}'.");
                var response = await Connection
                    .ExecutePostCommandAsync(Query, RequestBody, cancelToken)
                    .ConfigureAwait(false);
                _logger.LogDebug($"Finished executing REST POST command '{Query}' for task '{Id}'.");
                return response;
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, $"Exception retrieving Http response: '{exception}");
                // Only HttpRequestException is wrapped, with the original kept as the inner
                // exception. Cancellation and other failures reach the caller through the bare
                // throw, which keeps their stack trace.
                if (exception is HttpRequestException)
                    throw new ConnectionFailedException("An error occurred trying to connect to the REST server.", exception);
                throw;
            }
        }

        public HttpContent RequestBody { get; }
    }
}
