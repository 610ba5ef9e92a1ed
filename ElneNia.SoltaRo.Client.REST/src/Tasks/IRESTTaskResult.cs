/*
 * Wraps a disposable HTTP response with any exception or REST error and validates it
 * asynchronously.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public interface IRESTTaskResult : IDisposable
    {
        HttpResponseMessage ResponseMessage { get; }

        Exception ResponseException { get; }

        IRESTError ResponseErrorMessage { get; }

        Task<bool> ValidateResult();
    }
}
