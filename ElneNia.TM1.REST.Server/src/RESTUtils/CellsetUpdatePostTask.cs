using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// This class handles the processing of a cell update POST request against the API for TM1 REST, providing the ability to parse the data into strongly typed responses.
    /// </summary>
    internal class CellsetUpdatePostTask : RESTPostTaskBase, IRequestParseable<CellsetUpdateValueDefinition>
    {		
        private Boolean? _responseCodeIsSuccess;

        #region IRequestParseable Members
        
        public CellsetUpdateValueDefinition RequestContent { get; set; }

        public void ParseToRequestBody()
        {
            // The body is sent as built by the definition with no escaping or validation here.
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
            // A single cell update counts as successful only on 204 No Content; the result is
            // cached after the first check that has a response message.
            if (_responseCodeIsSuccess == null && ResponseMessage != null) _responseCodeIsSuccess = ResponseMessage.StatusCode == HttpStatusCode.NoContent;
            return ResponseIsComplete && _responseCodeIsSuccess.GetValueOrDefault();
        }
    }
}
