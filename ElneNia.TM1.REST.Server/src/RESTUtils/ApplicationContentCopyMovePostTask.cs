/*
 * Sends a request to copy or move an application entry and reads back the created entry. The
 * caller sets RequestContent and calls ParseToRequestBody to fill RequestBody; once a response is
 * there, ParseResponse checks it with ValidateTask and deserializes ResponseContent into
 * ParsedResponseValue. Errors are stored in RequestParseException or ResponseParseException
 * instead of being thrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using Newtonsoft.Json;

using ElneNia.TM1.REST.Server.Applications.Dto;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class ApplicationContentCopyMovePostTask
        : RESTPostTaskBase,
            IRequestParseable<EntryCopyMoveDto>,
            IResponseParseable<AppEntryDto>,
            IHasResponseParseException
    {
        public EntryCopyMoveDto RequestContent { get; set; }

        /// <summary>
        /// Stays null while ResponseMessage is null, so ValidateTask returns false through
        /// GetValueOrDefault; any status other than 201 Created, such as 200 OK, counts as failure.
        /// </summary>
        private bool? _responseCodeIsSuccess = null;

        public override bool ValidateTask()
        {
            // The status check is cached once a response message is there.
            if (!_responseCodeIsSuccess.HasValue && ResponseMessage != null)
                _responseCodeIsSuccess = ResponseMessage.StatusCode == HttpStatusCode.Created;

            return ResponseIsComplete && _responseCodeIsSuccess.GetValueOrDefault();
        }

        public void ParseToRequestBody()
        {
            try
            {
                // Null properties of RequestContent are left out of the JSON instead of being sent
                // as null.
                var serializerSettings = new JsonSerializerSettings()
                { NullValueHandling = NullValueHandling.Ignore, };

                RequestBody = new StringContent(JsonConvert.SerializeObject(RequestContent, serializerSettings));
                RequestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            catch (Exception ex)
            {
                // If serialization throws, RequestBody is not assigned and keeps whatever it held
                // before.
                RequestParseException = ex;
            }
        }

        public string RequestParsedContent { get; private set; }
        public bool RequestParsingIsComplete { get; private set; }
        public Exception RequestParseException { get; private set; }
        public void ClearRequestParsedCache()
        {
            RequestParsingIsComplete = false;
            RequestParsedContent = null;
        }

        public AppEntryDto ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }
        public void ParseResponse()
        {
            // A repeat call after parsing completes keeps the earlier value; ClearResponseParsedCache
            // is needed to parse again.
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                ParsedResponseValue = null;
                try
                {
                    ParsedResponseValue = JsonConvert.DeserializeObject<AppEntryDto>(ResponseContent);
                }
                catch (Exception ex)
                {
                    ResponseParseException = ex;
                }
                finally
                {
                    // Runs whether deserialization succeeds or throws, so ClearResponseCache
                    // follows every parse attempt.
                    ClearResponseCache();
                }
            }

            // Set even when ValidateTask returns false, so a call made before a successful
            // response leaves ParsedResponseValue null and later calls skip parsing.
            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            // ResponseParseException is not reset here, so an exception from an earlier attempt is
            // still there after a new parse.
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }
    }
}
