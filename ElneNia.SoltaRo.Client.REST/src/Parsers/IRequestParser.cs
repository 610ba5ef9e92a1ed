/*
 * Turns a request object into HTTP content of type TU for sending.
 */
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    public interface IRequestParser<in T, TU>
        where T : class
        where TU : HttpContent
    {
        TU PackageRequest(T request);
    }
}
