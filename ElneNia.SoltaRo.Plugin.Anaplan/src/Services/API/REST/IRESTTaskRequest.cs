/*
 * Builds an HttpContent body from a raw request object through a packager and validates it,
 * exposing failures as an exception and a message.
 */
using System;
using System.Net.Http;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST
{
    public interface IRESTTaskRequest<in T, TU> where T : class where TU : HttpContent
    {
        IRequestPackager<T, TU> RequestParser { get; }
        HttpContent RequestBody { get; }
        Exception RequestException { get; }
        string RequestErrorMessage { get; }
        void CreateRequestBody(T rawBody);
        bool ValidateRequest();
    }
}
