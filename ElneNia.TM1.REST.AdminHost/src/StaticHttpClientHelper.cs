using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ElneNia.TM1.REST.AdminHost
{
    /// <summary>
    /// Helper class used to provide an HttpClient in a robust manner as
    /// recommended by Microsoft.
    /// https://msdn.microsoft.com/en-us/library/system.net.http.httpclient(v=vs.110).aspx
    /// </summary>
    public class StaticHttpClientHelper
    {
        private static string _lastServerUrl = "";
        private static HttpClientHandler? _handler;
        private static HttpClient? _client;

        /// <summary>
        /// Grabs a statically-configured client in a "safe" manner, making sure to create new handler and client objects if the base server changes, but when they don't
        /// returns a singleton instance.
        /// </summary>
        /// <param name="serverUrl">The URL passed as a string.</param>
        /// <param name="logger">A logger object, used for debug info only</param>
        /// <param name="optionalMessageHandler">An optional <see cref="DelegatingHandler"/> object.</param>
        /// <returns>The singleton instance of HttpClient that manages <see cref="HttpRequestMessage"/>s and <see cref="HttpResponseMessage"/>s.</returns>
        internal static HttpClient GetClient(string serverUrl, ILogger logger, DelegatingHandler? optionalMessageHandler = null)
        {
            // The URL is compared ignoring case, so a change of case alone in the host reuses the
            // existing client.
            if (_client != null && !string.Equals(_lastServerUrl, serverUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                logger.LogDebug(GeneralConstants.HttpClientLoggerId, "Destroyed old HttpClient instance because of Url change from old: '"
                                                                     + _lastServerUrl + "' to new: '" + serverUrl + "'.");
                // The old client is disposed here, so any request still running on it may fail.
                // A delegating handler that has sent requests cannot take a new inner handler, so
                // the handler under it is kept.
                _client.Dispose();
                _client = null;
                if (optionalMessageHandler == null || optionalMessageHandler.InnerHandler != _handler)
                {
                    _handler?.Dispose();
                    _handler = null;
                }
            }

            // The handler is created in a separate step so it can exist before the client and be
            // rebuilt independently.
            if (_handler == null)
            {
                _handler = new HttpClientHandler();
            }

            if (_client == null)
            {
                logger.LogDebug(GeneralConstants.HttpClientLoggerId,
                                "Creating new HttpClient instance at: '" + serverUrl + "'.");
                HttpMessageHandler messsageHandlerToUse = _handler;

                // The optional handler is read only when a new client is built; a different
                // handler passed later with an unchanged URL is ignored.
                if (optionalMessageHandler != null)
                {
                    // The delegating handler is chained onto the shared handler, so one
                    // DelegatingHandler instance can serve only one client at a time.
                    if (optionalMessageHandler.InnerHandler != _handler)
                    {
                        optionalMessageHandler.InnerHandler = _handler;
                    }
                    messsageHandlerToUse = optionalMessageHandler;
                }

                // The base path ends in "/", so the relative "Servers" request resolves to
                // ".../api/v1/Servers".
                _client = new HttpClient(messsageHandlerToUse, false) { BaseAddress = new Uri(serverUrl, UriKind.Absolute) };
                _client.DefaultRequestHeaders.Accept.Clear();
                _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // These static fields have no lock, so concurrent calls can race when the client
                // is being created or replaced.
                _lastServerUrl = serverUrl;
            }

            return _client;
        }
    }
}
