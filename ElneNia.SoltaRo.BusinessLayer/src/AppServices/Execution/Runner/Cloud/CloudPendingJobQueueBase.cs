/*
 * Shared base for cloud pending-job queues backed by Azure Storage queues. Derived classes supply
 * enqueue, dequeue and disposal. The base keeps the cloud configuration and secure token service
 * and uses them to open an authenticated client for a named queue.
 */
using Azure.Storage.Queues;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Cloud;

public abstract class CloudPendingJobQueueBase : IPendingJobQueue, IDisposable
{
    protected readonly ICloudConfiguration _cloudConfiguration;
    protected readonly ISecureTokenService _secureTokenService;

    public abstract void EnqueueJobInfo(JobInfoConfiguration jobConfiguration);
    public abstract Task<JobInfoConfigurationHeader> DequeueJobInfo();
    public abstract void Dispose();

    protected CloudPendingJobQueueBase(ICloudConfiguration cloudConfiguration, ISecureTokenService secureTokenService)
    {
        _cloudConfiguration = cloudConfiguration;
        _secureTokenService = secureTokenService;
    }

    /// <summary>
    /// Creates a new client on every call. The SAS token is looked up by the queue name plus
    /// "-sas", so a queue named "rigA" needs a token stored under "rigA-sas". The endpoint is
    /// concatenated directly with the queue name, so QueueStorageEndpoint must already end with the
    /// path separator.
    /// </summary>
    protected QueueClient GetQueueClient(string jobRigQueue)
    {
        var sasToken = _secureTokenService.GetToken($"{jobRigQueue}-sas");
        var queueClient = new QueueClient($"QueueEndpoint={_cloudConfiguration.QueueStorageEndpoint}{jobRigQueue};SharedAccessSignature={sasToken}", jobRigQueue);

        // Exists() is a synchronous call to the storage service. A missing queue makes this method
        // throw rather than create the queue.
        if (!queueClient.Exists())
        {
            throw new Exception($"Storage queue '{jobRigQueue}' does not exist.");
        }

        return queueClient;
    }
}
