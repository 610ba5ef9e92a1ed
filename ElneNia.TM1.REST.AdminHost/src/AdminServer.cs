using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace ElneNia.TM1.REST.AdminHost
{
    /// <summary>
    /// This class represents the relevant aspects of a TM1 Admin Server. 
    /// </summary>
    public class AdminServer : IAdminServer
    {
        /// <summary>
        /// The logger is never null here because the public constructor substitutes
        /// NullLogger.Instance.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Null means stale or never fetched; false after a Refresh means the last request failed
        /// or no URL could be built.
        /// </summary>
        private bool? _available;
        /// <summary>
        /// Null means stale; after any Refresh this holds a list, empty when the request failed.
        /// </summary>
        private List<IAdminServerEntry>? _adminServerEntries;

        /// <summary>
        /// Used by our public constructors to set up the common state.
        /// </summary>
        /// <param name="logger">The logger for the client.</param>
        private AdminServer(ILogger logger)
        {
            _logger = logger;
            // We need to refresh on the first request since the data isn't available otherwise.
            SetRefreshFlags();
        }

        /// <summary>
        /// Constructor for the class.
        /// </summary>
        /// <param name="connectionConfiguration">The <see cref="IAdminServerConnectionConfiguration"/> object that this server should use for communication.</param>
        /// <param name="logger">The logger for the client.</param>
        public AdminServer(IAdminServerConnectionConfiguration connectionConfiguration, ILogger? logger = null) : this(logger ?? NullLogger.Instance)
        {
            // With a null configuration a default one is built, so localhost on the non-SSL
            // default port is used.
            this.ConnectionConfiguration = connectionConfiguration ?? new AdminServerConnectionConfiguration();
            // Set an event handler to flag for refresh when something changes.
            this.ConnectionConfiguration.ConnectionConfigurationChanged += (sender, args) =>
            {
                // Only clears the cache; the next read of Available or AdminServerEntries makes
                // the HTTP request.
                SetRefreshFlags();
            };
        }

        /// <summary>
        /// The configuration for connecting to the actual Admin Host.
        /// </summary>
        public IAdminServerConnectionConfiguration ConnectionConfiguration { get; }

        /// <summary>
        /// A flag that checks availability of the server (i.e. can it be connected to)
        /// </summary>
        public bool Available
        {
            get
            {
                // Reading Available after a failed Refresh does not retry, because _available is
                // then false rather than null.
                if (!_available.HasValue)
                {
                    Refresh();
                }
                return _available ?? false;
            }
        }

        /// <summary>
        /// The server entries returned by the TM1 Admin Server REST API.
        /// </summary>
        public List<IAdminServerEntry> AdminServerEntries
        {
            get
            {
                // Reading AdminServerEntries after a failed Refresh does not retry, because the
                // list is then empty rather than null.
                if (_adminServerEntries == null)
                {
                    Refresh();
                }

                return _adminServerEntries ?? new List<IAdminServerEntry>(0);
            }
        }


        /// <summary>
        /// Used to actively refresh the data from the fully configured admin server.
        /// </summary>
        public void Refresh()
        {
            // Both fields are reset first so that any failure below leaves them as unavailable
            // with an empty list, not null.
            _available = false;
            _adminServerEntries = new List<IAdminServerEntry>(0);
            string? serverUrl = GetAdminServerUrlFromConfiguration();

            if (!string.IsNullOrWhiteSpace(serverUrl))
            {
                // The client is shared process-wide, so two AdminServer instances with different
                // URLs will rebuild it on each alternating call.
                var httpClient = StaticHttpClientHelper.GetClient(serverUrl, _logger, ConnectionConfiguration.MessageHandler);

                try
                {
                    // This blocks on the async call; ConfigureAwait(false) keeps the continuation
                    // off any captured synchronization context.
                    HttpResponseMessage response =
                        httpClient.GetAsync("Servers").ConfigureAwait(false).GetAwaiter().GetResult();
                    using (response)
                    {
                        // A non-success status is not logged and leaves the server marked
                        // unavailable.
                        if (response.IsSuccessStatusCode)
                        {
                            _available = true;
                            _adminServerEntries = ServersResponseJsonParser.ParseTm1ServersListJson(
                                                            response.Content
                                                                    .ReadAsStringAsync()
                                                                    .ConfigureAwait(false)
                                                                    .GetAwaiter()
                                                                    .GetResult(),
                                                            _logger);
                            _logger.LogDebug(GeneralConstants.DefaultLoggerId,
                                              "Successfully retrieved server list from: '"
                                              + httpClient.BaseAddress
                                              + "'. Number of entries retrieved: "
                                              + (_adminServerEntries?.Count ?? 0));
                        }
                    }

                }
                catch (AggregateException aggregateException)
                {
                    // Kept apart from the general catch so the aggregate detail is logged as its
                    // own entry.
                    _logger.LogError(GeneralConstants.DefaultLoggerId,
                                      "Error communicating with Admin Host at:'"
                                      + httpClient.BaseAddress
                                      + "'. Additional exception detail listed below.");
                    _logger.LogError(GeneralConstants.DefaultLoggerId, "Exception details for error: " + aggregateException);
                }
                catch (Exception e)
                {
                    _logger.LogError(GeneralConstants.DefaultLoggerId,
                                      "Error communicating with Admin Host at:'"
                                      + httpClient.BaseAddress
                                      + "'. Exception details: "
                                      + e);
                }
            }
        }

        /// <summary>
        /// Get the URL of the TM1 admin server according to the values in the <see cref="IAdminServerConnectionConfiguration"/> object.
        /// This will be something like http(s)://address(:port)/api/v1/.
        /// </summary>
        /// <returns>The URL for the TM1 admin server.</returns>
        private string? GetAdminServerUrlFromConfiguration()
        {
            string? serverUrl = null;

            if (ConnectionConfiguration != null)
            {
                serverUrl = (ConnectionConfiguration.UseSsl ? "https://" : "http://")
                    + (ConnectionConfiguration.UseIpV6
                        ? "[" + ConnectionConfiguration.Address + "]" //wrap the address like this: [::1]
                        : ConnectionConfiguration.Address)
                    + (ConnectionConfiguration.Port != 0
                        ? ":" + ConnectionConfiguration.Port
                        : "")
                    + GeneralConstants.AdminServerBasePath;
            }

            return serverUrl;
        }

        /// <summary>
        /// Method used internally to mark any fetched internal values as stale based on change in some property within this class and thus forcing another
        /// actual fetch from the server.
        /// </summary>
        private void SetRefreshFlags()
        {
            // Null on both fields is what makes the lazy getters fetch again.
            _available = null;
            _adminServerEntries = null;
        }
    }
}
