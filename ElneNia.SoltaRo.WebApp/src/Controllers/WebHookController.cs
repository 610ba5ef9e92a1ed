using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.AccessToken;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger;

namespace ElneNia.SoltaRo.WebApp.Controllers;

/// <summary>
/// Serves the data-collection web hook URL that WebHookTriggerEditorView hands out:
/// GET api/v1/webhook/{projectId}/{actionName}?accessToken=...; the other query parameters are
/// passed on to the project's web hook triggers.
/// </summary>
[AllowAnonymous]
[ApiController]
[Route("api/v1/webhook")]
public class WebHookController : ControllerBase
{
    private readonly ILogger<WebHookController> _logger;
    private readonly WebHookTriggerService _webHookTriggerService;
    private readonly IWorkspaceServiceScopeProvider _workspaceServiceScopeProvider;

    public WebHookController(ILogger<WebHookController> logger,
        WebHookTriggerService webHookTriggerService,
        IWorkspaceServiceScopeProvider workspaceServiceScopeProvider)
    {
        _logger = logger;
        _webHookTriggerService = webHookTriggerService;
        _workspaceServiceScopeProvider = workspaceServiceScopeProvider;
    }

    [HttpGet("{projectId}/{actionName}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    public ActionResult RunWebHook([FromRoute] string projectId, [FromRoute] string actionName, [FromQuery] string? accessToken)
    {
        try
        {
            // An anonymous call has no workspace of its own: the token is the one of the workspace
            // whose editor handed out the URL, as the trigger routing looks in every workspace.
            if (!_workspaceServiceScopeProvider.GetWorkspaceServiceProviders().Any(x => x.GetRequiredService<IAccessTokenService>().TokenMatches(accessToken)))
                throw new Exception("Invalid Access Token");
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Web hook '{actionName}' of project '{projectId}' refused: {ex.Message}");
            return Unauthorized(ex.Message);
        }

        var parameters = Request.Query
            .Where(q => !string.Equals(q.Key, "accessToken", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(q => q.Key, q => q.Value.ToString());
        _webHookTriggerService.RunWebHook(projectId, actionName, parameters);
        return Ok();
    }
}
