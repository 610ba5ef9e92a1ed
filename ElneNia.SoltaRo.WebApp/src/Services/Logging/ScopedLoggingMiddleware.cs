/*
 * Wraps the rest of the request pipeline in a logging scope that tags each log entry with the
 * caller type, tenant id, session id, user name and user type from the current user session. It
 * logs the requested path at debug level, then awaits the next middleware. Unhandled exceptions
 * are logged from an exception filter and still propagate. UseScopedLogging adds it to the
 * pipeline, so only components registered after it run inside the scope.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;        

namespace ElneNia.SoltaRo.WebApp.Services.Logging
{
    // https://docs.microsoft.com/en-us/aspnet/core/fundamentals/middleware/write?view=aspnetcore-3.0#write-middleware    
    public class ScopedLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<ScopedLoggingMiddleware> _logger;

        public ScopedLoggingMiddleware(RequestDelegate next, ILogger<ScopedLoggingMiddleware> logger)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// The session is a parameter of Invoke rather than the constructor because middleware is
        /// constructed once, while Invoke parameters are resolved from the request's services on
        /// each call.
        /// </summary>
        public async Task Invoke(HttpContext context, IUserSession userSession)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Scope values are read once when the request arrives, and the scope is disposed after
            // the downstream pipeline finishes or throws.
            using (_logger.BeginScope(new Dictionary<string, object>()
            {
                ["Caller"] = "Request",
                ["TenantId"] = userSession.CustomerId,
                ["SessionId"] = userSession.SessionId,
                ["UserName"] = userSession.UserName,
                ["UserType"] = userSession.UserType
            }))
            {
                _logger?.LogDebug($"ScopedLoggingMiddleware session '{userSession.UserName}' ({userSession.SessionId}) accessing path {context.Request?.Path.Value}");
                try
                {
                    await _next(context);
                }
                catch (Exception ex) when (LogOnUnexpectedError(ex))
                {
                    // never entered: the filter logs the exception and returns false, so it propagates
                }                              
            }            
        }

        /// <summary>
        /// Logging from an exception filter runs before the stack unwinds, inside the request's log
        /// scope. Returning false leaves the exception uncaught, so it reaches the caller.
        /// </summary>
        private bool LogOnUnexpectedError(Exception ex)
        {
            _logger.LogError(ex, "An unexpected exception occurred!");

            return false;
        }        
    }

    public static class ScopedLoggingMiddlewareExtensions
    {
        public static IApplicationBuilder UseScopedLogging(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ScopedLoggingMiddleware>();
        }
    }    
}
