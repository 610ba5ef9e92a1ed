/*
 * Packages a SoltaRoUserDto as JSON content for the user creation POST. CreateRequestBody either
 * sets RequestBody or records the failure; ValidateRequest combines both into one yes-or-no
 * answer.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Client.REST.Utils;
using ElneNia.SoltaRo.Framework.Data.Security;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostSoltaRoUserTaskRequest
        : IRESTTaskRequest<SoltaRoUserDto>,
            IRequestParseable<SoltaRoUserDto, StringContent>
    {
        public PostSoltaRoUserTaskRequest(ILogger logger)
        {
            RequestParser = new SoltaRoUserRequestParser(logger);
        }

        public HttpContent RequestBody { get; private set; }
        /// <summary>
        /// Set only in the catch of CreateRequestBody and never cleared, so it stays set on this
        /// instance once packaging has failed.
        /// </summary>
        public Exception RequestException { get; private set; }
        public string RequestErrorMessage { get; private set; }

        public void CreateRequestBody(SoltaRoUserDto rawBody)
        {
            try
            {
                RequestBody = RequestParser.PackageRequest(rawBody);
                // The body is already assigned when this step runs, so it remains in RequestBody
                // if this call throws.
                RESTUtils.AddApplicationJsonContentTypeToRequest(RequestBody);
            }
            catch (Exception e)
            {
                RequestException = new RequestPackagingException(
                    $"Error packaging request.",
                    e
                );
                RequestErrorMessage = $"Error packaging request: {e.Message}";
            }
        }

        public bool ValidateRequest()
        {
            // Also false if CreateRequestBody was never called, because RequestBody starts as
            // null.
            return RequestBody != null && RequestException == null && RequestErrorMessage == null;
        }

        public IRequestParser<SoltaRoUserDto, StringContent> RequestParser { get; }
    }
}
