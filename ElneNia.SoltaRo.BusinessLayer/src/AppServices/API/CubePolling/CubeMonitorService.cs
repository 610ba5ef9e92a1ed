/*
 * Periodically turns rows in job queue cubes into queued jobs. CheckPollingCubes keeps a list of
 * Tm1CubePolling objects, one for each stored connection with cube monitoring enabled. It rebuilds
 * that list when none exists, when the stored connections change, or when the last rebuild is more
 * than 120 minutes old. On each call it asks every poller for ready jobs under the current
 * workspace name, builds a TI process job for each one and places it on the pending job queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.CubePolling
{
    public class CubeMonitorService : ICubeMonitorService
    {
        private readonly IDatasourceRepositoryService _storedConnectionService;
        private readonly IJobInfoFactory _jobInfoFactory;

        private readonly ICWHarLoggingFactory _harLoggingFactory;
        private readonly ILogger _logger;
        private readonly IPendingJobQueue _pendingJobQueue;

        /// <summary>
        /// Set by the connection-change event and by the age check, and cleared when the list is
        /// rebuilt; it starts true so the first call loads the list.
        /// </summary>
        private bool _pollingForceRefresh;
        /// <summary>
        /// Starts at DateTime's default value, so the first age check also passes.
        /// </summary>
        private DateTime _lastForceRefresh;

        private const int FORCE_REFRESH_MINUTES = 120;

        [CanBeNull] private List<Tm1CubePolling> _cubePollingList;

        private readonly IWorkspaceRepositoryService _workspaceRepositoryService;
        private readonly IWorkspaceLocator _workspaceLocator;

        public CubeMonitorService([NotNull] IPendingJobQueue pendingJobQueue,
            [NotNull] IDatasourceRepositoryService storedConnectionService, [NotNull] IJobInfoFactory jobInfoFactory,
            ILogger<ICubeMonitorService> logger, [NotNull] ICWHarLoggingFactory harLoggingFactory,
            [NotNull] IWorkspaceRepositoryService workspaceRepositoryService,
            [NotNull] IWorkspaceLocator workspaceLocator)
        {
            _logger = logger.GetLoggerOrDefault();
            _pendingJobQueue = pendingJobQueue;
            _storedConnectionService = storedConnectionService;
            _jobInfoFactory = jobInfoFactory;
            _harLoggingFactory = harLoggingFactory;
            _workspaceRepositoryService = workspaceRepositoryService;
            _workspaceLocator = workspaceLocator;
            _pollingForceRefresh = true;
            _storedConnectionService.OnConnectionsChanged += OnStoredConnectionServiceOnOnConnectionsChanged;
            _logger.LogConstruction(this);
        }

        private void OnStoredConnectionServiceOnOnConnectionsChanged()
        {
            _pollingForceRefresh = true;
        }

        public async Task CheckPollingCubes()
        {
            _logger.LogCall(this);
            
            // Example: with the last rebuild at 10:00, a call at 12:01 gives 121 minutes, which is
            // over 120, so a rebuild follows; at exactly 12:00 the 120 is not greater and the list
            // is kept.
            if ((DateTime.Now - _lastForceRefresh).TotalMinutes > FORCE_REFRESH_MINUTES)
            {
                _pollingForceRefresh = true;
            }

            if (_cubePollingList == null || _pollingForceRefresh)
            {
                _logger.LogDebug($"Loading Cube Monitor List - Force Refresh {_pollingForceRefresh}.");
                _lastForceRefresh = DateTime.Now;

                // Cleared before loading, so a change event raised during the reload still forces
                // another rebuild on the next call.
                _pollingForceRefresh = false;

                // Old pollers are disposed before they are replaced, which disconnects their
                // servers. The new list holds only connections whose EnableCubeMonitoring metadata
                // is true, with false as the default.
                _cubePollingList?.ForEach(x => x.SafeDispose());
                _cubePollingList = new List<Tm1CubePolling>();
                var localCubePollingList = _storedConnectionService.GetConnections<TM1StoredConnection>(true)
                    .Where(x => x.GetMetadataProperty(TM1StoredConnection.EnableCubeMonitoring, false))
                    .Select(x => new Tm1CubePolling(x, _logger, _harLoggingFactory));
                _cubePollingList.AddRange(localCubePollingList);
            }

            var settings = _workspaceRepositoryService.GetWorkspaceSettings(_workspaceLocator.GetWorkspaceId());
            // The list is non-null here because the block above creates it whenever it was null.
            foreach (var cache in _cubePollingList!)
            {
                // A failure for one poller is logged and the loop moves on, so one unreachable
                // server does not stop the others.
                try
                {
                    var queue = cache.QueuedJobs(settings.Name);
                    foreach (var queudeJob in queue)
                    {
                        // Each job has its own try block, so a row that fails to build a job is
                        // logged with its server list and parameters, and the rest of that
                        // poller's queue still runs.
                        try
                        {
                            var jobInfo = await _jobInfoFactory.CreateTIProcessJobInfo(queudeJob.ServerList,
                                queudeJob.NotificationList,
                                queudeJob.Parameters);
                            _logger.LogInformation("Executing Server: " + cache.ServerName + " Job " + jobInfo.Name);

                            _pendingJobQueue.EnqueueJobInfo(jobInfo);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e,
                                "Error processing server list " + queudeJob.ServerList + " parameters " +
                                queudeJob.Parameters);
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error executing job from TM1 Job Queue on " + cache.ServerName);
                }
            }
        }

        public void Dispose()
        {
            _logger.LogDisposal(this);
            _storedConnectionService.OnConnectionsChanged -= OnStoredConnectionServiceOnOnConnectionsChanged;
        }
    }
}
