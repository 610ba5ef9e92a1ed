/*
 * Exposes the intercompany consolidation nodes of a cube over HTTP: it lists a cube's nodes, lists
 * the candidate members of a dimension, deletes a node and saves one. Every action runs in the
 * same order: decode the route values, fill the user session from the caller's claims, then pass
 * the decoded names to the shared data service. The session step sits outside each try block, so
 * its failures are not turned into the 500 responses that data service errors produce. Only the
 * data service call is wrapped, and its exception message is echoed back in the 500 body.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.WebApp.Controllers;

namespace ElneNia.SoltaRo.AppServer.Controllers;

/// <summary>
/// Requires an authenticated caller; reads and edits the intercompany consolidation nodes of a
/// cube's configuration for the add-in.
/// </summary>
[Authorize]
[ApiController]
[Route("soltaro/interco")]
public class IntercoController : ControllerBase
{

    #region Dependency Injection
    readonly ILogger<IntercoController> _logger;
    readonly ISoltaRoDataService _soltaRoDataService;
    /// <summary>
    /// Filled at the start of every action, before the data service is called.
    /// </summary>
    private readonly IUserSession _userSession;
    #endregion

    public IntercoController(
        ILogger<IntercoController> logger,
        ISoltaRoDataService soltaRoDataService,
        IUserSession userSession
    )
    {
        _logger = logger;
        _soltaRoDataService = soltaRoDataService;
        _userSession = userSession;
    }

    [HttpGet("cubes/{cubeName}/nodes")]
    [ProducesResponseType(typeof(List<IntercoConsolidationNodeDto>), 200)]
    [ProducesResponseType(401)]
    public async Task<ActionResult<List<IntercoConsolidationNodeDto>>> GetIntercoNodes([FromRoute] string cubeName)
    {
        // Decoded first so that names holding encoded characters reach the data service and the
        // log messages in their real form.
        string decodedCubeName = ControllerUtils.DecodeRouteParameterValue(cubeName);
        await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);
        try
        {
            // The node list is returned as the service produces it, with no filtering or sorting
            // in the controller.
            return Ok(await _soltaRoDataService.GetIntercoNodes(decodedCubeName));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Encountered an error reading the consolidation nodes of cube: " + decodedCubeName + ".");
            return StatusCode(500, $"Failed to read the consolidation nodes of cube '{decodedCubeName}': {ex.Message}.");
        }
    }

    /// <summary>
    /// Candidates are looked up by dimension rather than by cube, so this route takes a dimension
    /// name instead of a cube name.
    /// </summary>
    [HttpGet("dimensions/{dimensionName}/candidates")]
    [ProducesResponseType(typeof(List<string>), 200)]
    [ProducesResponseType(401)]
    public async Task<ActionResult<List<string>>> GetIntercoNodeCandidates([FromRoute] string dimensionName)
    {
        string decodedDimensionName = ControllerUtils.DecodeRouteParameterValue(dimensionName);
        await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);
        try
        {
            return Ok(await _soltaRoDataService.GetIntercoNodeCandidates(decodedDimensionName));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Encountered an error reading the consolidation node candidates of dimension: " + decodedDimensionName + ".");
            return StatusCode(500, $"Failed to read the consolidation node candidates of dimension '{decodedDimensionName}': {ex.Message}.");
        }
    }

    [HttpDelete("cubes/{cubeName}/nodes/{memberName}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    public async Task<ActionResult> DeleteIntercoNode([FromRoute] string cubeName, [FromRoute] string memberName)
    {
        string decodedCubeName = ControllerUtils.DecodeRouteParameterValue(cubeName);
        // Each route segment is decoded on its own, so the cube and member names are both restored
        // before use.
        string decodedMemberName = ControllerUtils.DecodeRouteParameterValue(memberName);
        await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);
        try
        {
            await _soltaRoDataService.DeleteIntercoNode(decodedCubeName, decodedMemberName);
            // The controller returns 204 whenever the service call returns without throwing.
            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Encountered an error deleting consolidation node " + decodedMemberName + " of cube: " + decodedCubeName + ".");
            return StatusCode(500, $"Failed to delete consolidation node '{decodedMemberName}' of cube '{decodedCubeName}': {ex.Message}.");
        }
    }

    /// <summary>
    /// Saving uses POST on the same route the list is read from, and the member name comes from the
    /// body rather than the route.
    /// </summary>
    [HttpPost("cubes/{cubeName}/nodes")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    public async Task<ActionResult> PutIntercoNode([FromRoute] string cubeName, [FromBody] IntercoConsolidationNodeDto consolidationNode)
    {
        string decodedCubeName = ControllerUtils.DecodeRouteParameterValue(cubeName);
        await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);
        try
        {
            await _soltaRoDataService.PutIntercoNode(decodedCubeName, consolidationNode);
            return NoContent();
        }
        catch (Exception ex)
        {
            // The null-conditional keeps the log line and error text from throwing when the body
            // bound to null, so the 500 response is still sent.
            _logger.LogError(ex, "Encountered an error saving consolidation node " + consolidationNode?.MemberName + " of cube: " + decodedCubeName + ".");
            return StatusCode(500, $"Failed to save consolidation node '{consolidationNode?.MemberName}' of cube '{decodedCubeName}': {ex.Message}.");
        }
    }
}
