using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Cloud;

/// <summary>
/// The cloud job rig's side of the queue: it takes one header at a time from its own queue (its
/// ApplicationId, the customers' JobRigQueueId) and deletes it once read.
/// </summary>
public class CloudPendingJobQueueDequeueOnly : CloudPendingJobQueueBase
{
    public CloudPendingJobQueueDequeueOnly(ICloudConfiguration cloudConfiguration, ISecureTokenService secureTokenService)
        : base(cloudConfiguration, secureTokenService)
    {
    }

    public override void EnqueueJobInfo(JobInfoConfiguration jobConfiguration)
    {
        throw new NotSupportedException("The job rig only dequeues; the web app enqueues.");
    }

    public override async Task<JobInfoConfigurationHeader> DequeueJobInfo()
    {
        var queueClient = GetQueueClient(_cloudConfiguration.ApplicationId!);
        var message = (await queueClient.ReceiveMessageAsync()).Value;
        if (message == null)
            return null;

        await queueClient.DeleteMessageAsync(message.MessageId, message.PopReceipt);
        return JsonConvert.DeserializeObject<JobInfoConfigurationHeader>(message.Body.ToString(), KnownTypesBinder.JsonSettings);
    }

    public override void Dispose()
    {
    }
}
