using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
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

    public JobQueueController(ILogger<JobQueueController> logger,
        IPendingJobQueue pendingJobQueue)
    {
        _logger = logger;
        _pendingJobQueue = pendingJobQueue;
    }

    [HttpGet("dequeue")]
    [ProducesResponseType(200)]
    public async Task<ActionResult> DequeueJobInfo([FromHeader(Name = "RW_INSTANCE_ID")] string? instanceId)
    {
        var jobInfoConfigurationHeader = await _pendingJobQueue.DequeueJobInfo();
        if (jobInfoConfigurationHeader == null)
        {
            return Content(string.Empty);
        }

        _logger.LogDebug($"Job '{jobInfoConfigurationHeader.Name}' with id '{jobInfoConfigurationHeader.ExecutionId}' dequeued by instance '{instanceId}'");
        return Content(JsonConvert.SerializeObject(jobInfoConfigurationHeader, KnownTypesBinder.JsonSettings), "application/json");
    }
}
