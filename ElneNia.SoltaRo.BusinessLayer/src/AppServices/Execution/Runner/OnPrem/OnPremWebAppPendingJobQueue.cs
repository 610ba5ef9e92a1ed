/*
 * In-memory job queue for the on-prem web app. Enqueuing writes the full job configuration to the
 * remote job repository, queues only its serialized header, and raises a pending event. Cancel
 * events from the customer event service record execution ids under a lock. Dequeuing checks that
 * record and drops a cancelled job instead of returning it. Dispose detaches the cancel handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using Newtonsoft.Json;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem
{
    public class OnPremWebAppPendingJobQueue : IPendingJobQueue, IDisposable
    {
        private readonly IRemoteJobRepositoryService _remoteJobRepositoryService;
        private readonly ICustomerEventService _customerEventService;
        private readonly ILogger<IPendingJobQueue> _logger;
        private readonly object _lock = new object();
        /// <summary>
        /// A plain list guarded by _lock. Duplicates are kept, and Remove takes out only one
        /// occurrence, so a job cancelled twice before it is dequeued leaves one stale id behind.
        /// </summary>
        private readonly List<string> _cancelledJobs = new List<string>();
        private readonly ConcurrentQueue<string> _pendingJobQueue = new ConcurrentQueue<string>();

        public OnPremWebAppPendingJobQueue(IRemoteJobRepositoryService remoteJobRepositoryService, ICustomerEventService customerEventService, ILogger<IPendingJobQueue> logger = null)
        {
            _remoteJobRepositoryService = remoteJobRepositoryService;
            _customerEventService = customerEventService;
            _logger = LogUtils.GetLoggerOrDefault(logger);
            _customerEventService.OnStatusCancel += OnCustomerEventServiceOnOnStatusCancel;
        }

        private void OnCustomerEventServiceOnOnStatusCancel(string workspaceId, string executionId, string name)
        {
            _logger.LogDebug($"OnPremWebAppPendingJobQueue received CANCEL for job '{executionId}'");

            lock (_lock)
            {
                _cancelledJobs.Add(executionId);
            }
        }

        public void EnqueueJobInfo(JobInfoConfiguration jobConfiguration)
        {
            _logger.LogDebug($"OnPremPendingJobQueue queued job '{jobConfiguration.ExecutionId}'");

            _remoteJobRepositoryService.WriteJobEntry(jobConfiguration);

            // Only the header travels through the queue, as JSON, so each dequeue deserializes a
            // fresh header object that is independent of the caller's configuration.
            var serializeObject = JsonConvert.SerializeObject(jobConfiguration.ToJobInfoConfigurationHeader(), KnownTypesBinder.JsonSettings);
            _pendingJobQueue.Enqueue(serializeObject);

            _logger.LogDebug($"OnPremJobEnqueueService issued PENDING '{jobConfiguration.ExecutionId}'");
            _customerEventService.IssuePending(jobConfiguration.WorkspaceId, jobConfiguration.ExecutionId, jobConfiguration.Name);
        }

        public Task<JobInfoConfigurationHeader> DequeueJobInfo()
        {
            // An empty queue and a cancelled job both yield null, so callers cannot tell the two
            // apart and simply see no job.
            if (_pendingJobQueue.TryDequeue(out var jobInfoConfiguration))
            {
                var jobInfoConfigurationHeader = JsonConvert.DeserializeObject<JobInfoConfigurationHeader>(jobInfoConfiguration, KnownTypesBinder.JsonSettings);

                lock (_lock)
                {
                    if (_cancelledJobs.Contains(jobInfoConfigurationHeader.ExecutionId))
                    {
                        _cancelledJobs.Remove(jobInfoConfigurationHeader.ExecutionId);
                        return Task.FromResult((JobInfoConfigurationHeader)null);
                    }

                    // Once a job that was not cancelled drains the queue, any leftover cancel ids
                    // are discarded. Example: queue [A, B], cancels {B, X}. Dequeuing A keeps both
                    // ids; dequeuing B removes B and returns null. X stays, because an empty
                    // TryDequeue never reaches this check, until a later non-cancelled job empties
                    // the queue.
                    if (_pendingJobQueue.Count == 0 && _cancelledJobs.Any())
                    {
                        _cancelledJobs.Clear();
                    }
                }

                _logger.LogDebug($"OnPremPendingJobQueue dequeued job '{jobInfoConfigurationHeader.ExecutionId}'");
                return Task.FromResult(jobInfoConfigurationHeader);
            }

            return Task.FromResult((JobInfoConfigurationHeader)null);
        }

        public void Dispose()
        {
            // Unsubscribing stops the event service from calling into this queue after disposal
            // and from holding a reference to it.
            _customerEventService.OnStatusCancel -= OnCustomerEventServiceOnOnStatusCancel;
        }
    }
}
