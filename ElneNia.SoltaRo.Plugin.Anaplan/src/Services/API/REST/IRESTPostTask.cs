/*
 * Adds the HttpContent body that a POST task sends.
 */
using System.Net.Http;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST
{
    public interface IRESTPostTask : IRESTTask
    {
        HttpContent RequestBody { get; }
    }
}
