/*
 * Intercepts two paths before the rest of the pipeline. A request to /login with a key query value
 * signs in using the LoginInfo stored under that key in the shared Logins dictionary, then
 * redirects to the root on success. A request under /logout signs out and redirects to /login.
 * Every other request, and any login attempt that fails or throws, goes on to the next middleware
 * inside an audit scope that carries the current user's name.
 */
using Microsoft.AspNetCore.Identity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.WebApp.Services.Authentication.Middleware
{
    public class BlazorCookieLoginMiddleware
    {
        readonly RequestDelegate _next;
        readonly ILogger _logger;
        /// <summary>
        /// Static, so one thread-safe dictionary is shared by all requests; an entry is removed
        /// only after a successful sign-in.
        /// </summary>
        public static IDictionary<Guid, LoginInfo> Logins { get; private set; } = new ConcurrentDictionary<Guid, LoginInfo>();

        public BlazorCookieLoginMiddleware(RequestDelegate next, ILogger<BlazorCookieLoginMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context,
           SignInManager<IApplicationUser> signInMgr, IAuditService auditService)
        {
            try
            {
                _logger.LogDebug($"CookieLoginMiddleware: Navigating to '{context.Request.Path}' with query '{context.Request.QueryString}'.");
                if (context.Request.Path == "/login" && context.Request.Query.ContainsKey("key"))
                {
                    // A key that is not a Guid, or has no entry, throws here; the catch logs it
                    // and the request still goes on to the next middleware.
                    var key = Guid.Parse(context.Request.Query["key"]);
                    _logger.LogInformation($"Found login key '{key}'");
                    var info = Logins[key];

                    _logger.LogInformation("Attempting to sign in '" + info.UserName + "'");
                    if (string.IsNullOrEmpty(info.Password))
                    {
                        _logger.LogInformation(info.UserName + " has NOT entered a password");
                    }
                    else
                    {
                        _logger.LogInformation(info.UserName + " has entered a password");
                    }

                    // isPersistent false issues a session cookie, and lockoutOnFailure false keeps
                    // failed attempts from counting toward lockout.
                    var result = await signInMgr.PasswordSignInAsync(info.UserName, info.Password, false, lockoutOnFailure: false);

                    // The password is dropped from the stored entry after one attempt, whatever
                    // the result.
                    info.Password = null;

                    if (!result.Succeeded)
                    {
                        _logger.LogError(new Exception(result.ToString()), "Unable to log in using SignInManager");
                    }
                    else
                    {
                        Logins.Remove(key);
                        _logger.LogInformation("'" + info.UserName + "' successfully authenticated.");

                        // Returning without calling _next ends the request with this redirect,
                        // which carries the sign-in cookie.
                        context.Response.Redirect("/");
                        return;
                    }
                }
                else if (context.Request.Path.StartsWithSegments("/logout"))
                {
                    await signInMgr.SignOutAsync();
                    context.Response.Redirect("/login");
                    _logger.LogInformation("User successfully logged out.");
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CookieLoginMiddleware Failure");
            }

            // Disposing the returned scope after _next ends this request's audit user context; the
            // name is null for an anonymous user.
            using (auditService.SetUserContext(context.User.Identity?.Name, null))
            {
                await _next(context);
            }
        }
    }
}
