/*
 * Converts a SoltaRoCubeDto into JSON request content for the cube creation POST and keeps any
 * failure as data.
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
    public class PostSoltaRoCubeTaskRequest
        : IRESTTaskRequest<SoltaRoCubeDto>,
            IRequestParseable<SoltaRoCubeDto, StringContent>
    {
        public PostSoltaRoCubeTaskRequest(ILogger logger)
        {
            // Each request object owns its own parser, created once here and exposed through the
            // get-only RequestParser.
            RequestParser = new SoltaRoCubeRequestParser(logger);
        }

        public HttpContent RequestBody { get; private set; }
        public Exception RequestException { get; private set; }
        public string RequestErrorMessage { get; private set; }

        public void CreateRequestBody(SoltaRoCubeDto rawBody)
        {
            try
            {
                RequestBody = RequestParser.PackageRequest(rawBody);
                RESTUtils.AddApplicationJsonContentTypeToRequest(RequestBody);
            }
            catch (Exception e)
            {
                // Wraps the caught exception under a fixed message; RequestErrorMessage appends
                // the original text, so a parser exception with message "bad value" gives "Error
                // packaging request: bad value".
                RequestException = new RequestPackagingException(
                    "Error packaging request.",
                    e
                );
                RequestErrorMessage = $"Error packaging request: {e.Message}";
            }
        }

        public bool ValidateRequest()
        {
            return RequestBody != null && RequestException == null && RequestErrorMessage == null;
        }

        public IRequestParser<SoltaRoCubeDto, StringContent> RequestParser { get; }
    }
}
