/*
 * Packages a single JournalEntryDto as JSON content for the save POST. CreateRequestBody fills
 * RequestBody or, on any exception, RequestException and RequestErrorMessage; ValidateRequest then
 * tells the caller whether the body can be sent.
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
    public class PostJournalEntrySaveTaskRequest
        : IRESTTaskRequest<JournalEntryDto>,
            IRequestParseable<JournalEntryDto, StringContent>
    {
        public PostJournalEntrySaveTaskRequest(ILogger logger)
        {
            RequestParser = new JournalEntrySaveRequestParser(logger);
        }

        public HttpContent RequestBody { get; private set; }
        public Exception RequestException { get; private set; }
        public string RequestErrorMessage { get; private set; }

        /// <summary>
        /// This must be called before ValidateRequest; without it RequestBody is null and
        /// validation returns false.
        /// </summary>
        public void CreateRequestBody(JournalEntryDto rawBody)
        {
            try
            {
                RequestBody = RequestParser.PackageRequest(rawBody);
                RESTUtils.AddApplicationJsonContentTypeToRequest(RequestBody);
            }
            catch (Exception e)
            {
                // The original exception becomes the inner exception and its message is copied
                // into RequestErrorMessage, so both forms of the error describe the same failure.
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

        public IRequestParser<JournalEntryDto, StringContent> RequestParser { get; }
    }
}
