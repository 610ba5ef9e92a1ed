/*
 * Wraps a response message with its parser, any exception and any error; ValidateResult checks it
 * asynchronously, and the result is disposable.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST
{
    public interface IRESTTaskResult<TU> : IDisposable where TU : class
    {
        IResponseParser<TU> ResponseParser { get; }
        HttpResponseMessage ResponseMessage { get; }
        Exception ResponseException { get; }
        IRESTError ResponseErrorMessage { get; }
        Task<bool> ValidateResult();
    }
}
