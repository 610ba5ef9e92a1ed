/*
 * Declares an _Imports class whose protected Execute does nothing. The using directives bring
 * Blazor, authorization, dependency injection, logging, HTTP, JSON, Telerik and the plugin's
 * browsing and authentication namespaces into scope in this file.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Core.Web.RecorderUI;
using ElneNia.SoltaRo.Plugin.Common.Authentication;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.Browsing;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Authentication;
using ElneNia.SoltaRo.Web.Common.Auditing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.Plugin.Pigment
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
