/*
 * Packages an EntryGroupDto into JSON HTTP content for the entry group POST, catching packaging
 * errors instead of throwing them. RequestBody, RequestException and RequestErrorMessage are
 * written only by CreateRequestBody and read by ValidateRequest.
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
    public class PostSoltaRoCubeGroupTaskRequest
        : IRESTTaskRequest<EntryGroupDto>,
            IRequestParseable<EntryGroupDto, StringContent>
    {
        public PostSoltaRoCubeGroupTaskRequest(ILogger logger)
        {
            RequestParser = new SoltaRoCubeGroupRequestParser(logger);
        }

        public HttpContent RequestBody { get; private set; }
        public Exception RequestException { get; private set; }
        public string RequestErrorMessage { get; private set; }

        public void CreateRequestBody(EntryGroupDto rawBody)
        {
            try
            {
                RequestBody = RequestParser.PackageRequest(rawBody);
                // A null body from the parser also reaches this call; validation fails in that
                // case either way, since RequestBody stays null.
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
            // Checking the message as well as the exception keeps the result false whenever the
            // catch block has run.
            return RequestBody != null && RequestException == null && RequestErrorMessage == null;
        }

        public IRequestParser<EntryGroupDto, StringContent> RequestParser { get; }
    }
}
