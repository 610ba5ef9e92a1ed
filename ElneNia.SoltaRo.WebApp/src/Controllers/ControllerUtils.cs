using System;
using System.Text;

namespace ElneNia.SoltaRo.WebApp.Controllers;

/// <summary>
/// Helpers for the API controllers.
/// </summary>
public static class ControllerUtils
{
    /// <summary>
    /// The add-in's REST client sends names in route values as '=' followed by their UTF-8 bytes
    /// in URL-safe base64 ('-' for '+', '_' for '/'); a value without the leading '=' is taken as
    /// it is.
    /// </summary>
    public static string DecodeRouteParameterValue(string routeValue)
    {
        if (string.IsNullOrEmpty(routeValue) || routeValue[0] != '=')
            return routeValue;

        var base64 = routeValue.Substring(1).Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
    }
}
