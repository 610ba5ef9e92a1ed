/*
 * Builds an HTTP request body from a raw object and validates it, exposing any error message or
 * exception.
 */
using System;
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public interface IRESTTaskRequest<in T>
        where T : class
    {
        HttpContent RequestBody { get; }

        Exception RequestException { get; }

        String RequestErrorMessage { get; }

        void CreateRequestBody(T rawBody);

        bool ValidateRequest();
    }
}
