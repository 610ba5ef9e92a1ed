using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// This class handles the processing of a batch cellset update POST request against the API for TM1 REST, providing the ability to parse the data into strongly typed responses.
    /// </summary>
    internal class CellsetUpdatesPostTask : RESTPostTaskBase, IRequestParseable<CellsetUpdateValuesDefinition>
    {             
        private Boolean? _responseCodeIsSuccess;
        #region IRequestParseable Members

        public CellsetUpdateValuesDefinition RequestContent { get; set; }

        public void ParseToRequestBody()
        {
            // The batch body is passed through unchanged from the definition's prepared JSON.
            RequestBody = new StringContent(RequestContent.RestRequestJson);
            RequestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        #region IParseable Members

        public String RequestParsedContent { get; private set; }

        public Boolean RequestParsingIsComplete { get; private set; }

        public Exception RequestParseException { get; private set; }

        public void ClearRequestParsedCache()
        {
            this.RequestParsingIsComplete = false;
            this.RequestParsedContent = null;
        }
        #endregion

        #endregion
        public override Boolean ValidateTask()
        {
            // Batch updates must also answer 204 No Content; the outcome is cached after the first
            // validation that has a response message and never recomputed.
            if (_responseCodeIsSuccess == null && ResponseMessage != null) _responseCodeIsSuccess = ResponseMessage.StatusCode == HttpStatusCode.NoContent;
            return ResponseIsComplete && _responseCodeIsSuccess.GetValueOrDefault();
        }
    }
}
