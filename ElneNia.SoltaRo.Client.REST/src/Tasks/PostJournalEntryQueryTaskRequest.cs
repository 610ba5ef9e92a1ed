/*
 * Packages a journal entry query DTO as JSON content for a query POST and keeps any packaging
 * failure for later inspection. The parser created in the constructor produces the StringContent,
 * and the JSON content type is added afterwards; failures are wrapped rather than rethrown.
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
    public class PostJournalEntryQueryTaskRequest
        : IRESTTaskRequest<JournalEntryQueryDto>,
            IRequestParseable<JournalEntryQueryDto, StringContent>
    {
        public PostJournalEntryQueryTaskRequest(ILogger logger)
        {
            RequestParser = new JournalEntryQueryRequestParser(logger);
        }

        public HttpContent RequestBody { get; private set; }
        public Exception RequestException { get; private set; }
        public string RequestErrorMessage { get; private set; }

        public void CreateRequestBody(JournalEntryQueryDto rawBody)
        {
            try
            {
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
            // True only when a body exists and neither error field is set; the error fields are
            // never cleared, so after one failed CreateRequestBody this stays false even if a
            // later call succeeds.
            return RequestBody != null && RequestException == null && RequestErrorMessage == null;
        }

        public IRequestParser<JournalEntryQueryDto, StringContent> RequestParser { get; }
    }
}
