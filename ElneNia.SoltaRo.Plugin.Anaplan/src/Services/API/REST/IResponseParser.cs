/*
 * Asynchronously reads a typed object out of a task result.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST
{
    public interface IResponseParser<TU> where TU : class
    {
        Task<TU> ParseResponse(IRESTTaskResult<TU> result);
    }
}
