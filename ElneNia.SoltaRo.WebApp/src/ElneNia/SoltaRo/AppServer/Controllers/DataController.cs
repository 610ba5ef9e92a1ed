/*
 * Handles the POST endpoint that validates dimension members of one cube. The route's cube name is
 * decoded and the user session is filled from the request's principal. The body list and the two
 * optional query flags are then wrapped in a single query DTO and handed to the data service,
 * which does the actual validation. Its result is returned with 200, and an exception from
 * building the query or from the service is logged and turned into a 500 naming the cube.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.WebApp.Controllers;

namespace ElneNia.SoltaRo.AppServer.Controllers;

[Authorize]
[ApiController]
[Route("soltaro/data")]
public class DataController : ControllerBase
{
    #region Dependency Injection
    readonly ILogger<DataController> _logger;
    readonly ISoltaRoDataService _soltaRoDataService;
    readonly IAuthenticationService _authenticationService;
    private readonly IUserSession _userSession;
    #endregion

    public DataController(
        ILogger<DataController> logger,
        ISoltaRoDataService soltaRoDataService,
        Microsoft.AspNetCore.Authentication.IAuthenticationService authenticationService,
        IUserSession userSession
    )
    {
        _logger = logger;
        _soltaRoDataService = soltaRoDataService;
        _authenticationService = authenticationService;
        _userSession = userSession;
    }

    [HttpPost("cubes/{cubeName}/members/validate")]
    [ProducesResponseType(typeof(List<SoltaRoValidateMemberResultDto>), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<List<SoltaRoValidateMemberResultDto>>> GetSoltaRoCubeDimensionValidateMembers(
        [FromRoute] string cubeName,
        [FromBody] List<SoltaRoValidateMemberQueryDto> validationRequests,
        [FromQuery] bool? includeAttributes,
        [FromQuery] bool? validateAgainstConfig)
    {
        // The decoded name, not the raw route value, is used in every log line and passed to the
        // service.
        string decodedCubeName = ControllerUtils.DecodeRouteParameterValue(cubeName);
        _logger.LogDebug($"Validating {validationRequests.Count} SoltaRo Cube '{decodedCubeName}' dimension members.");

        // Sits outside the try block, so an exception here leaves the action directly rather than
        // becoming this method's 500 response.
        await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);
        List<SoltaRoValidateMemberResultDto> result;
        try
        {
            // Omitted query flags default to false, so attributes are left out and members are not
            // checked against the SoltaRo configuration unless asked.
            SoltaRoValidateMembersQueryDto request = new()
            {
                MembersToValidate = validationRequests,
                IncludeAttributes = includeAttributes.GetValueOrDefault(),
                ValidateAgainstSoltaRoConfig = validateAgainstConfig.GetValueOrDefault(),
            };

            // This controller only packages the request; member lookup, attribute loading and
            // config checks all happen inside the service call.
            result = await _soltaRoDataService.ValidateCubeDimensionMembers(decodedCubeName, request);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Encountered an error validating members in cube: " + decodedCubeName + ".");
            return StatusCode(500, $"Failed to validate members for cube '{decodedCubeName}': {ex.Message}.");
        }

        _logger.LogDebug($"Finished validating {validationRequests.Count} SoltaRo Cube '{decodedCubeName}' dimension members.");
        // The service's list is returned unchanged.
        return Ok(result);
    }
}
