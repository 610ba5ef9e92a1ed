/*
 * Turns a request object into HTTP content of type TU.
 */
using System.Net.Http;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST
{
    public interface IRequestPackager<in T, TU> where T: class where TU : HttpContent
    {
        TU PackageRequest(T request);
    }
}
