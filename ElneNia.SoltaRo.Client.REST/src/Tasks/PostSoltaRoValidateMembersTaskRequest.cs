/*
 * Packages a list of member validation queries as JSON content for the validate members POST,
 * storing any packaging failure instead of throwing. The constructor creates the parser,
 * CreateRequestBody uses it and sets the content type, and ValidateRequest checks the outcome.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Client.REST.Utils;
using ElneNia.SoltaRo.Framework.Data.Data;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostSoltaRoValidateMembersTaskRequest
        : IRESTTaskRequest<List<SoltaRoValidateMemberQueryDto>>,
            IRequestParseable<List<SoltaRoValidateMemberQueryDto>, StringContent>
    {
        public PostSoltaRoValidateMembersTaskRequest(ILogger logger)
        {
            RequestParser = new SoltaRoValidateMembersRequestParser(logger);
        }

        public HttpContent RequestBody { get; private set; }
        public Exception RequestException { get; private set; }
        public string RequestErrorMessage { get; private set; }

        /// <summary>
        /// The list goes to the parser as one value and becomes one body; any exception marks the
        /// whole request invalid.
        /// </summary>
        public void CreateRequestBody(List<SoltaRoValidateMemberQueryDto> rawBody)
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
            // A true result needs all three conditions; for example, if a first call succeeds and
            // a second call fails in PackageRequest, the old body remains but the error fields
            // make this false.
            return RequestBody != null && RequestException == null && RequestErrorMessage == null;
        }

        public IRequestParser<List<SoltaRoValidateMemberQueryDto>, StringContent> RequestParser { get; }
    }
}
