/*
 * Caches TM1 server connections keyed by stored connection id plus impersonated user, creating
 * each on first request and returning the same instance to later callers. A one-minute timer
 * removes entries whose connection reports itself expired, and explicit removal, pruning and
 * disposal each disconnect and clear what they take out. Creation accepts only valid impersonating
 * TM1 stored connections and wraps every failure in a TM1NotAvailableException. The concurrent
 * dictionary is shared between callers and the timer thread, so removals go through TryRemove and
 * only the thread that wins a removal disconnects that connection.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using System;
using System.Collections.Concurrent;
using System.Linq;
using IDatasourceConnection = ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections.IDatasourceConnection;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.OLAP.TM1
{
    public class TM1ServerService : IOLAPServerService, IDisposable
    {
        private readonly ILogger _logger;
        private readonly ICWHarLoggingFactory _harLoggingFactory;

        /// <summary>
        /// Keys have the form "id|user" built by GetCacheKey; a null user concatenates as empty, so
        /// id "A" with user null or "" both map to "A|".
        /// </summary>
        private readonly ConcurrentDictionary<string, IOLAPServerConnection> _connectionCache = new();

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so PruneCache can run at the
        /// same time as Get or Remove calls on the dictionary.
        /// </summary>
        private readonly System.Timers.Timer _cleanupTimer;
        private bool _disposed = false;

        /// <summary>
        /// Constructor to init the class with required object
        /// </summary>
        public TM1ServerService(ICWHarLoggingFactory harLoggingFactory, ILogger<IOLAPServerService> logger)
        {
            _logger = logger;
            _harLoggingFactory = harLoggingFactory;

            // Clean Cache every minute
            _cleanupTimer = new System.Timers.Timer(60 * 1000); // 1 minute
            _cleanupTimer.Elapsed += _cleanupTimer_Elapsed;
            _cleanupTimer.Enabled = true;
        }

        /// <summary>
        /// Errors are logged rather than rethrown, and the timer stays enabled, so the next tick
        /// retries the prune.
        /// </summary>
        private void _cleanupTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                _logger.LogDebug("Timer Elapsed - Pruning Cached TM1 Connections ");
                PruneCache();
            }
            catch(Exception ex)
            {
                _logger.LogError(ex, "Error calling PruneCache");
            }
        }

        /// <summary>
        /// Checks the existing of a connection with an optional impersonated user.
        /// </summary>
        public bool ServerConnectionExists(IDatasourceConnection connection, string impersonateAsUser = null)
        {
            // This is only a presence check; an expired connection that the timer has not yet
            // pruned still reports true.
            var cacheKey = GetCacheKey(connection.Id, impersonateAsUser);
            return _connectionCache.TryGetValue(cacheKey, out _);
        }

        /// <summary>
        /// Gets an active server connection to the TM1 Server.
        /// Component consumers will use this method to retreive a connection instance.
        /// throws ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions.TM1NotAvailableException
        /// </summary>
        public IOLAPServerConnection GetServerConnection(IDatasourceConnection connection, string impersonateAsUser = null)
        {
            var cacheKey = GetCacheKey(connection.Id, impersonateAsUser);

            // Cached entries are returned without checking Expired, so an expired connection can
            // still be handed out for up to one timer interval.
            if (_connectionCache.TryGetValue(cacheKey, out var cachedConnection))
            {
                return cachedConnection;
            }

            // Creation happens outside the dictionary, so two concurrent callers for the same key
            // can each build a connection; the TryAdd below decides which one is kept.
            var tm1Connection = CreateServerConnection(connection, impersonateAsUser);
            
            // TryAdd returns false when another caller added the same key first; in that case this
            // new connection is not cached and the caller gets the cached connection instead.
            if (_connectionCache.TryAdd(cacheKey, tm1Connection))
            {
                return tm1Connection;
            }
            
            // In the unlikely event TryAdd fails (e.g., due to a race condition)
            if (_connectionCache.TryGetValue(cacheKey, out cachedConnection))
            {
                try
                {
                    // The losing connection was never cached, so it is disconnected here and only
                    // the cached instance stays in use.
                    DisposeTM1ServerConnection(tm1Connection);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"Non-fatal error disconnecting from unused connection '{cacheKey}'");
                }
                return cachedConnection;
            }
            throw new TM1NotAvailableException();
        }

        /// <summary>
        /// Removes an active server connection to the TM1 Server
        /// </summary>
        public void RemoveServerConnection(IDatasourceConnection connection, string impersonateAsUser = null)
        {
            // TryRemove hands the entry to only one caller, so a connection removed concurrently
            // by the timer is not disconnected twice.
            if (_connectionCache.TryRemove(GetCacheKey(connection.Id, impersonateAsUser), out var connectionToRemove))
            {
                try
                {
                    DisposeTM1ServerConnection(connectionToRemove);
                }
                catch (Exception e)
                {
                    // The logged key is rebuilt from the removed connection's own properties
                    // rather than from the arguments.
                    _logger.LogError(e, $"Non-fatal error disconnecting from expired connection '{GetCacheKey(connectionToRemove?.StoredConnectionId, connectionToRemove?.ImpersonatingAsUser)}'");
                }
            }
        }

        /// <summary>
        /// Creates a new OLAP server connection.
        /// </summary>
        private IOLAPServerConnection CreateServerConnection(IDatasourceConnection connection, string impersonateAsUser = null)
        {
            try
            {
                // Any connection that is not a TM1StoredImpersonatingConnection is rejected, and
                // like the validity check below, the exception is caught and rewrapped.
                if (connection is not TM1StoredImpersonatingConnection tm1Connection)
                {
                    throw new TM1ImpersonationNotSupported();
                }
                
                if (!tm1Connection.GetIsValid())
                {
                    throw new ArgumentException("The specified TM1 connection is invalid.");
                }

                return new TM1ServerConnection(connection, new OLAPMetadataCache(), _harLoggingFactory, _logger, impersonateAsUser);
            }
            catch (Exception ex)
            {
                // The message is logged without the exception object; the original exception is
                // carried as the inner exception of TM1NotAvailableException.
                _logger.LogError($"Unable to get a valid connection for '{connection.Id}'. The server does not appear to be available or the connection information is invalid.");

                throw new TM1NotAvailableException(ex);
            }
        }

        private void PruneCache()
        {
            // Keys are copied with ToList before removing, and a key already removed by another
            // thread makes TryRemove fail so it is skipped.
            foreach(var cacheKey in _connectionCache.Where(x => x.Value.Expired()).Select(x => x.Key).ToList())
            {
                _logger.LogDebug($"Pruning expired connection '{cacheKey}'");

                if (_connectionCache.TryRemove(cacheKey, out var connectionToRemove))
                {
                    try
                    {
                        DisposeTM1ServerConnection(connectionToRemove);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, $"Non-fatal error disconnecting from expired connection '{cacheKey}'");
                    }
                }
            }
        }

        private void ClearCache()
        {
            // Keys are snapshotted first; the final Clear then drops any entries added after the
            // snapshot without disconnecting them.
            foreach(var key in _connectionCache?.Select(x => x.Key).ToList())
            {
                _logger.LogDebug($"Clearing connection '{key}'.");

                if (_connectionCache.TryRemove(key, out var connectionToRemove))
                {
                    try
                    {
                        DisposeTM1ServerConnection(connectionToRemove);
                    }
                    catch(Exception e)
                    {
                        _logger.LogError(e, $"Non-fatal error clearing/disconnecting connection '{key}'");
                    }
                }
            }

            _connectionCache?.Clear();
        }

        private string GetCacheKey(string connectionId, string user)
        {
            return connectionId + "|" + user;
        }

        private void DisposeTM1ServerConnection(IOLAPServerConnection connection)
        {
            connection?.DisconnectAndClearCache();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed cleanup only happens when disposing is true; the _disposed flag makes repeated
        /// Dispose calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if(!_disposed)
            {
                if (disposing)
                {
                    // Remove the cache cleanup timer
                    _cleanupTimer.Enabled = false;
                    // Disabling and unhooking the timer before ClearCache stops new prune runs
                    // from being started against the cache being emptied.
                    _cleanupTimer.Elapsed -= _cleanupTimer_Elapsed;

                    // Clear the cache
                    ClearCache();
                }
                _disposed = true;
            }
        }
    }
}
