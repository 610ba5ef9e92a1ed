/*
 * A REST task that also carries the HTTP content it sends.
 */
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public interface IRESTPostTask : IRESTTask
    {
        HttpContent RequestBody { get; }
    }
}
