/*
 * A REST task that also carries the HTTP content sent as its POST body.
 */
using System.Net.Http;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST
{
    public interface IRESTPostTask : IRESTTask
    {
        HttpContent RequestBody { get; }
    }
}
