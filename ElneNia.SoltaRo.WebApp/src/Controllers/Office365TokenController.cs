/*
 * Both GET actions funnel into one callback handler that passes a fixed name ("graph" or "smtp"),
 * the site's base address and the raw query string to the factory, then answers the browser tab
 * with plain text. Success gives a 200 message; any exception is logged as a warning and turned
 * into a 400 whose body carries the exception message.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;

namespace ElneNia.SoltaRo.WebApp.Controllers;

/// <summary>
/// The redirect addresses of the Microsoft 365 sign-in (Office365GraphAuthSettings and
/// Office365SMTPAuthSettings): the sign-in returns here with its code, which the service factory
/// that made the login URL exchanges for the token it stores.
/// </summary>
[AllowAnonymous]
[ApiController]
[Route("server/v0")]
public class Office365TokenController : ControllerBase
{
    private readonly IOffice365ServiceFactory _office365ServiceFactory;
    private readonly ILogger<Office365TokenController> _logger;

    public Office365TokenController(IOffice365ServiceFactory office365ServiceFactory, ILogger<Office365TokenController> logger)
    {
        _office365ServiceFactory = office365ServiceFactory;
        _logger = logger;
    }

    [HttpGet("get-office365-graph-token")]
    public Task<ContentResult> GetGraphToken() => ProcessLoginCallback("graph");

    [HttpGet("get-office365-smtp-token")]
    public Task<ContentResult> GetSmtpToken() => ProcessLoginCallback("smtp");

    private async Task<ContentResult> ProcessLoginCallback(string name)
    {
        try
        {
            await _office365ServiceFactory.ProcessLoginCallback(name, $"{Request.Scheme}://{Request.Host}{Request.PathBase}", Request.QueryString.Value ?? string.Empty);
            return Content("Microsoft 365 sign-in complete. You may close this tab.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Microsoft 365 sign-in ({name}) failed: {ex.Message}");
            // A 400 status is set explicitly, so the tab shows the failure instead of a success
            // page.
            return new ContentResult { StatusCode = 400, Content = "Microsoft 365 sign-in failed: " + ex.Message };
        }
    }
}
