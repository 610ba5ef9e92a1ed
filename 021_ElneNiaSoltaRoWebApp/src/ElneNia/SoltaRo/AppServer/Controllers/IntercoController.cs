using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;

namespace ElneNia.SoltaRo.AppServer.Controllers;

/// <summary>
/// Requires an authenticated caller for any endpoint added under this route.
/// </summary>
[Authorize]
[ApiController]
[Route("soltaro/interco")]
public class IntercoController : ControllerBase
{

    #region Dependency Injection
    readonly ILogger<IntercoController> _logger;
    #endregion

    public IntercoController(
        ILogger<IntercoController> logger
    )
    {
        _logger = logger;
    }
}
