/*
 * Asynchronously turns a REST task result into a typed response object.
 */
using System.Threading.Tasks;
using ElneNia.SoltaRo.Client.REST.Tasks;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    public interface IResponseParser<TU>
        where TU : class
    {
        Task<TU> ParseResponse(IRESTTaskResult result);
    }
}
