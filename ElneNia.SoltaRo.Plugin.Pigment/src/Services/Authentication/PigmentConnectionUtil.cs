using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Core.Logging;
using ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser;
using ElneNia.Utils;
using ElneNia.Utils.Static;
using System.Net.Http.Headers;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Authentication
{
}
