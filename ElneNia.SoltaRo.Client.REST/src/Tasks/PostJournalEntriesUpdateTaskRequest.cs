/*
 * Turns a journal entries update DTO into JSON HTTP content for the batch update POST and records
 * whether that worked. CreateRequestBody runs the parser and then sets the JSON content type; an
 * exception from either step is caught and kept as a RequestPackagingException plus a message
 * rather than thrown. ValidateRequest only reads these properties, so it must be called after
 * CreateRequestBody.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Client.REST.Utils;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostJournalEntriesUpdateTaskRequest
        : IRESTTaskRequest<JournalEntriesUpdateRequestDto>,
            IRequestParseable<JournalEntriesUpdateRequestDto, StringContent>
    {
        public PostJournalEntriesUpdateTaskRequest(ILogger logger)
        {
            RequestParser = new JournalEntriesUpdateRequestParser(logger);
        }

        public HttpContent RequestBody { get; private set; }
        public Exception RequestException { get; private set; }
        public string RequestErrorMessage { get; private set; }

        public void CreateRequestBody(JournalEntriesUpdateRequestDto rawBody)
        {
            try
            {
                RequestBody = RequestParser.PackageRequest(rawBody);
                // Runs after the assignment, so if setting the content type throws, RequestBody
                // stays set but ValidateRequest still fails because the error fields are filled.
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
            return RequestBody != null && RequestException == null && RequestErrorMessage == null;
        }

        public IRequestParser<JournalEntriesUpdateRequestDto, StringContent> RequestParser { get; }
    }
}
