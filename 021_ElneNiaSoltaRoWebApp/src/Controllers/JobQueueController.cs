using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.WebApp.Controllers;

/// <summary>
/// The Web App Queue Controller that OnPremJobRigPendingJobQueue calls: a job rig takes the next
/// queued job with GET internal/jobqueue/dequeue, naming itself in the RW_INSTANCE_ID header.
/// The answer is the job's header as JSON, or an empty body when nothing is queued.
/// </summary>
[AllowAnonymous]
[ApiController]
[Route("internal/jobqueue")]
public class JobQueueController : ControllerBase
{
    private readonly ILogger<JobQueueController> _logger;
    private readonly IPendingJobQueue _pendingJobQueue;
    private readonly ILoadBalancerRepositoryService _loadBalancerRepositoryService;

    public JobQueueController(ILogger<JobQueueController> logger,
        IPendingJobQueue pendingJobQueue,
        ILoadBalancerRepositoryService loadBalancerRepositoryService)
    {
        _logger = logger;
        _pendingJobQueue = pendingJobQueue;
        _loadBalancerRepositoryService = loadBalancerRepositoryService;
    }

    [HttpGet("dequeue")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    public async Task<ActionResult> DequeueJobInfo([FromHeader(Name = "RW_INSTANCE_ID")] string? instanceId)
    {
        // Only a rig that registered itself in the repository's load balancer entries takes jobs.
        if (string.IsNullOrEmpty(instanceId) || _loadBalancerRepositoryService.GetEntry(instanceId) == null)
        {
            _logger.LogWarning($"Job queue call refused: instance '{instanceId}' has no load balancer entry");
            return Unauthorized($"Unknown instance '{instanceId}'");
        }

        var jobInfoConfigurationHeader = await _pendingJobQueue.DequeueJobInfo();
        if (jobInfoConfigurationHeader == null)
        {
            return Content(string.Empty);
        }

        _logger.LogDebug($"Job '{jobInfoConfigurationHeader.Name}' with id '{jobInfoConfigurationHeader.ExecutionId}' dequeued by instance '{instanceId}'");
        return Content(JsonConvert.SerializeObject(jobInfoConfigurationHeader, KnownTypesBinder.JsonSettings), "application/json");
    }
}
