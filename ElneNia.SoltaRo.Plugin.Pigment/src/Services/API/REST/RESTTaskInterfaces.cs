/*
 * Contracts for a REST call: a task holding a connection, id and query executes to an
 * HttpResponseMessage, a request side builds and validates HttpContent from a raw body of type T,
 * and a result side validates a response and hands it to a parser that yields TU.
 */
using System.Net.Http;

using Newtonsoft.Json.Linq;

using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST;

public interface IRESTTask
{
    IConnection Connection { get; }
    string      Id         { get; }
    string      Query      { get; }

    Task<HttpResponseMessage> Execute(CancellationToken cancelToken);
}

/// <summary>
/// T is contravariant, so an implementation accepting a base type can serve where a more derived
/// body type is expected.
/// </summary>
public interface IRESTTaskRequest<in T, TU>
    where T : class
    where TU : HttpContent
{
    void CreateRequestBody(T rawBody);
    bool ValidateRequest();

    public IRequestPackager<T, TU> RequestParser { get; }
    public HttpContent             RequestBody   { get; }

    public Exception RequestException    { get; }
    public string    RequestErrorMessage { get; }
}

public interface IRequestPackager<in T, TU>
    where T : class
    where TU : HttpContent
{
    TU PackageRequest(T request);
}

/// <summary>
/// Results are IDisposable, so callers should dispose them once parsing is finished.
/// </summary>
public interface IRESTTaskResult<TU> : IDisposable
    where TU : class
{
    Task<bool> ValidateResult();
    
    IResponseParser<TU> ResponseParser { get; }
    HttpResponseMessage ResponseMessage { get; }
    
    Exception  ResponseException    { get; }
    IRESTError ResponseErrorMessage { get; }
}
    
public interface IResponseParser<TU>
    where TU : class
{
    /// <summary>
    /// The parser receives the whole result rather than the raw message, so it can read
    /// ResponseMessage through it.
    /// </summary>
    Task<TU> ParseResponse(IRESTTaskResult<TU> result);
}
