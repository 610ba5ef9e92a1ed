/*
 * Sends a new application entry as a JSON POST body and reads back the created entry. The caller
 * sets RequestContent and calls ParseToRequestBody before the post runs, then calls ParseResponse
 * once the response has arrived. Only a 201 Created status passes ValidateTask, so any other
 * status leaves ParsedResponseValue null. Serialization and deserialization failures are stored in
 * RequestParseException and ResponseParseException rather than thrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using ElneNia.TM1.REST.Server.Applications.Dto;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class ApplicationContentAddPostTask : RESTPostTaskBase, IRequestParseable<AppEntryRequestDto>, IResponseParseable<AppEntryDto>, IHasResponseParseException
    {
        /// <summary>
        /// Null means no response has been checked yet; once set, every later ValidateTask call
        /// reuses it.
        /// </summary>
        private bool? _responseCodeIsSuccess = null;
        public override bool ValidateTask()
        {
            // The check is cached once the response has arrived.
            if (_responseCodeIsSuccess == null && ResponseMessage != null) { _responseCodeIsSuccess = (ResponseMessage.StatusCode == HttpStatusCode.Created); }
            // Both conditions must hold, so a Created status on a response that is not yet
            // complete still fails.
            return (ResponseIsComplete && _responseCodeIsSuccess == true);
        }

        // Request
        public AppEntryRequestDto RequestContent { get; set; }

        public void ParseToRequestBody()
        {
            try
            {
                RequestBody = new StringContent(JsonConvert.SerializeObject(RequestContent));
                // Marks the body as JSON; StringContent otherwise carries a text/plain content
                // type.
                RequestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            catch (Exception requestParseEx) { RequestParseException = requestParseEx; }
        }

        public string RequestParsedContent { get; private set; }
        public bool RequestParsingIsComplete { get; private set; }
        public Exception RequestParseException { get; private set; }

        public void ClearRequestParsedCache()
        {
            RequestParsingIsComplete = false;
            RequestParsedContent = null;
        }

        // Response
        public AppEntryDto ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            // Parsing is skipped when the post did not succeed or a result is already held, but
            // completion is flagged either way.
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                ParsedResponseValue = null;
                try
                {
                    // ClearResponseCache runs after every attempt, whether deserialization
                    // succeeded or threw.
                    ParsedResponseValue = JsonConvert.DeserializeObject<AppEntryDto>(ResponseContent);
                }
                catch (Exception parseEx) { ResponseParseException = parseEx; }
                finally { ClearResponseCache(); }
            }

            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }
    }
}
