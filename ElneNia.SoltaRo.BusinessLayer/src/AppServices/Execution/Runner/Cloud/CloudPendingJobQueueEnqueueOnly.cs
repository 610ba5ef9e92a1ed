/*
 * Implements the enqueue half of the cloud job queue for the web app. EnqueueJobInfo writes the
 * full job configuration to the remote job store, sends a JSON header of it to the customer's
 * queue, then raises a pending event. Dequeue throws NotSupportedException, and Dispose has
 * nothing to release.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Cloud;

/// <summary>
/// The cloud web app's side of the queue: the job entry goes to the remote job store, its header
/// to the customer's job rig queue (JobRigQueueId), and a PENDING event follows. The job rigs
/// dequeue.
/// </summary>
public class CloudPendingJobQueueEnqueueOnly : CloudPendingJobQueueBase
{
    private readonly ICustomerInfoProvider _customerInfoProvider;
    private readonly IRemoteJobRepositoryService _remoteJobRepositoryService;
    private readonly ICustomerEventService _customerEventService;

    public CloudPendingJobQueueEnqueueOnly(ICloudConfiguration cloudConfiguration, ISecureTokenService secureTokenService,
        ICustomerInfoProvider customerInfoProvider, IRemoteJobRepositoryService remoteJobRepositoryService, ICustomerEventService customerEventService)
        : base(cloudConfiguration, secureTokenService)
    {
        _customerInfoProvider = customerInfoProvider;
        _remoteJobRepositoryService = remoteJobRepositoryService;
        _customerEventService = customerEventService;
    }

    public override void EnqueueJobInfo(JobInfoConfiguration jobConfiguration)
    {
        // The full entry is written first. If WriteJobEntry throws, no header is sent and no
        // pending event is raised.
        _remoteJobRepositoryService.WriteJobEntry(jobConfiguration);
        // Only the header goes on the queue, serialized with KnownTypesBinder.JsonSettings.
        var header = JsonConvert.SerializeObject(jobConfiguration.ToJobInfoConfigurationHeader(), KnownTypesBinder.JsonSettings);
        // GetCustomerInfo is expected to return a value here, and its JobRigQueueId selects the
        // queue the header is sent to.
        GetQueueClient(_customerInfoProvider.GetCustomerInfo()!.JobRigQueueId).SendMessage(header);
        // Raised last, so the pending event follows a header that has already been queued.
        _customerEventService.IssuePending(jobConfiguration.WorkspaceId, jobConfiguration.ExecutionId, jobConfiguration.Name);
    }

    public override Task<JobInfoConfigurationHeader> DequeueJobInfo()
    {
        throw new NotSupportedException("The web app only enqueues; the job rigs dequeue.");
    }

    public override void Dispose()
    {
    }
}
