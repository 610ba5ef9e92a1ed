/*
 * Handles a caller's connection to SoltaRo: an anonymous liveness check, an anonymous login that
 * exchanges credentials for a login result, a logout that closes the caller's Planning Analytics
 * connection, and a lookup of the active user. The logout and the user lookup first fill the
 * shared user session from the caller's claims and only then call the data service. Login goes
 * through the application's own authentication service, not the ASP.NET Core one. It maps each
 * failure to 400 or 401 depending on the exception type.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.Framework.Data.Identity;
using ElneNia.SoltaRo.WebApp.Services.Authentication;
using System;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Framework.Data.Security;
using ElneNia.SoltaRo.WebApp.Controllers;
using ElneNia.SoltaRo.Web.Common.Models;
using Microsoft.AspNetCore.Components.Authorization;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;

namespace ElneNia.SoltaRo.AppServer.Controllers;

/// <summary>
/// Applies to every action, and ping and connect opt out with AllowAnonymous so a caller can reach
/// them before holding a token.
/// </summary>
[Authorize]
[ApiController]
[Route("soltaro/security")]
public class SecurityController : ControllerBase
{
    #region Dependency Injection
    readonly ILogger<SecurityController> _logger;
    readonly ISoltaRoDataService _soltaRoDataService;
    /// <summary>
    /// Fully qualified because Microsoft.AspNetCore.Authentication, also imported, declares its own
    /// IAuthenticationService; this is the application's login service.
    /// </summary>
    readonly WebApp.Services.Authentication.IAuthenticationService _authenticationService;
    readonly AuthenticationStateProvider _authenticationStateProvider;
    private readonly IUserSession _userSession;
    #endregion

    public SecurityController(
        ILogger<SecurityController> logger,
        ISoltaRoDataService soltaRoDataService,
        WebApp.Services.Authentication.IAuthenticationService authenticationService,
        IUserSession userSession,
        AuthenticationStateProvider authenticationStateProvider
    )
    {
        _logger = logger;
        _soltaRoDataService = soltaRoDataService;
        _userSession = userSession;
        _authenticationService = authenticationService;
        _authenticationStateProvider = authenticationStateProvider;
    }

    [AllowAnonymous]
    [HttpGet("ping")]
    [ProducesResponseType(typeof(string), 200)]
    [ProducesResponseType(401)]
    public ActionResult<string> PingServiceConfiguration()
    {
        // Answers without calling any service, so a reply shows only that the app is reachable,
        // not that the data service or the OLAP server works.
        return new("Service is running.");
    }

    [AllowAnonymous]
    [HttpPost("connect")]
    [ProducesResponseType(typeof(TokenDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    public async Task<ActionResult<TokenDto>> ConnectToSoltaRo([FromBody] SoltaRoLoginRequestDto login)
    {
        try
        {
            // RememberMe is always set for API logins, whatever the client sends.
            LoginModel loginModel = new()
            {
                Email = login.UserName,
                Password = login.Password,
                RememberMe = true
            };

            LoginResult result = await _authenticationService.GetLoginResult(loginModel);

            // An unsuccessful login returns 400 carrying the result, while an ApplicationException
            // returns 401; clients must handle both.
            if (result.Successful)
            {
                // The body is the LoginResult from the service, not a TokenDto, even though
                // TokenDto is the declared response type.
                return Ok(result);
            }

            return BadRequest(result);
        }
        catch (ApplicationException ex)
        {
            // This catch must stay before the general one, because C# rejects a specific catch
            // placed after a catch of Exception; the order is what gives this case its 401
            // mapping.
            _logger.LogError(ex, "Login failed for user: '" + login.UserName + "'.");
            return Unauthorized(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error encountered during login to SoltaRo by user: '" + login.UserName + "'.");
            // Every other exception is answered with 400 and its message, not with 500.
            return BadRequest($"Login Failed: {ex.Message}.");
        }
    }

    [HttpPost("disconnect")]
    [ProducesResponseType(204)]
    public async Task<ActionResult> DisconnectFromSoltaRo()
    {
        // Read before the try so that both log messages can name the user even when a later step
        // throws.
        string currentUser = User?.Identity?.Name;
        try
        {
            // An anonymous or nameless caller skips disconnecting entirely but still gets 204 and
            // the success log line.
            if (!string.IsNullOrEmpty(currentUser))
            {
                await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);
                try
                {
                    // The connection is closed by the session's user name, so the session must be
                    // populated first.
                    _soltaRoDataService?.ClosePAConnection(_userSession.UserName);
                    // Runs only if ClosePAConnection returned without throwing; a failure in
                    // either step is logged and swallowed, so the caller still gets 204.
                    await _authenticationService.Logout();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Problem disconnecting user from Planning Analytics.");
                }
            }
            _logger.LogInformation($"Successfully logged user '{currentUser}' out of SoltaRo.");
        }
        catch (Exception ex)
        {
            // Reached when filling the session throws, and this path also ends in 204.
            _logger.LogError(ex, $"Exception encountered while logging '{currentUser}' out of SoltaRo.");
        }
        return NoContent();
    }


    [HttpGet("whoami")]
    [ProducesResponseType(typeof(SoltaRoUserDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(500)]
    public async Task<ActionResult<SoltaRoUserDto>> GetCurrentSoltaRoUser()
    {
        _logger.LogDebug("Returning information about the logged in SoltaRo user.");

        try
        {
            // Session failures here are caught and answered with 500 instead of propagating.
            await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine(ex);
            _logger.LogError(ex, "Encountered an error retrieving cube definitions.");
            return StatusCode(500, $"Failed to retrieve cube definitions: {ex.Message}.");
        }
        
        try
        {
            // A synchronous call whose result is returned unchanged as the 200 body.
            var userInformation = _soltaRoDataService.GetActiveUserId();

            _logger.LogDebug("Finished returning information about the logged in SoltaRo user.");

            return Ok(userInformation);
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from the lookup is treated as an authorization failure and
            // answered with 401, while any other exception falls through to the 500 below.
            _logger.LogError(ex, "Failed to return the current SoltaRo user due to an authorization or other error.");
            return Unauthorized("Failed to get user information: " + ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Encountered an error trying to return the current SoltaRo user.");
            return StatusCode(500, "Error resolving current user information: " + ex.Message);
        }
    }
}
