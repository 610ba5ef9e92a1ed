/*
 * Builds the JSON content for the entry suffix POST from an EntrySuffixDto and records any
 * packaging error instead of throwing it.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Client.REST.Utils;
using ElneNia.SoltaRo.Framework.Data.Configuration;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostSoltaRoCubeSuffixTaskRequest
        : IRESTTaskRequest<EntrySuffixDto>,
            IRequestParseable<EntrySuffixDto, StringContent>
    {
        public PostSoltaRoCubeSuffixTaskRequest(ILogger logger)
        {
            RequestParser = new SoltaRoCubeSuffixRequestParser(logger);
        }

        public HttpContent RequestBody { get; private set; }
        public Exception RequestException { get; private set; }
        public string RequestErrorMessage { get; private set; }

        public void CreateRequestBody(EntrySuffixDto rawBody)
        {
            try
            {
                // The parser is the only source of the body; the try block covers both this call
                // and the content type step, so an exception from either lands in the same catch.
                RequestBody = RequestParser.PackageRequest(rawBody);
                RESTUtils.AddApplicationJsonContentTypeToRequest(RequestBody);
            }
            catch (Exception e)
            {
                RequestException = new RequestPackagingException(
                    "Error packaging request.",
                    e
                );
                RequestErrorMessage = $"Error packaging request: {e.Message}";
            }
        }

        public bool ValidateRequest()
        {
            // A caller should send RequestBody only when this returns true; a fresh instance
            // returns false until CreateRequestBody succeeds.
            return RequestBody != null && RequestException == null && RequestErrorMessage == null;
        }

        public IRequestParser<EntrySuffixDto, StringContent> RequestParser { get; }
    }
}
