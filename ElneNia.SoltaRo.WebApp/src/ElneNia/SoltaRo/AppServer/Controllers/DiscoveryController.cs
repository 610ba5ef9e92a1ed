/*
 * Declares the controller for the discovery route. It only stores its injected logger, data
 * service and authentication service and defines no actions. Unlike the configuration and data
 * controllers, its class carries no Authorize attribute.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;

namespace ElneNia.SoltaRo.AppServer.Controllers;

[ApiController]
[Route("soltaro/discovery")]
public class DiscoveryController : ControllerBase
{

    #region Dependency Injection
    readonly ILogger<DiscoveryController> _logger;
    readonly ISoltaRoDataService _soltaRoDataService;
    readonly IAuthenticationService _authenticationService;
    #endregion

    public DiscoveryController(
        ILogger<DiscoveryController> logger,
        ISoltaRoDataService soltaRoDataService,
        Microsoft.AspNetCore.Authentication.IAuthenticationService authenticationService

    )
    {
        _logger = logger;
        _soltaRoDataService = soltaRoDataService;
        _authenticationService = authenticationService;
    }
}
