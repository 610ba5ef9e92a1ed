using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// This class handles the processing of a simple cellset request against the API for TM1 REST, providing the ability to parse the data into strongly typed responses.
    /// </summary>
    internal class CellsetSimpleCreatePostTask : RESTPostTaskBase, IResponseParseable<String>, IHasResponseParseException, IRequestParseable<String>
    {
        private Boolean? _responseCodeIsSuccess;

        #region IRequestParseable Members

        public String RequestContent { get; set; }

        public void ParseToRequestBody()
        {
            // The MDX text is always sent, even when blank, unlike the complete task which
            // substitutes an empty object.
            RequestBody = new StringContent("{\"MDX\":\"" + RESTTools.ToJsonString(RequestContent, false) + "\"}");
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

        #region IResponseParseable Members

        public String ParsedResponseValue { get; private set; }

        public Boolean ResponseParsingIsComplete { get; private set; }

        public Exception ResponseParseException { get; private set; }

        /// <summary>
        /// Parses the response content into a <see cref="ParsedResponseValue"/> result.
        /// 
        /// If an <see cref="Exception"/> occurs, it will be cast to the <see cref="ResponseParseException"/>.
        /// </summary>
        public void ParseResponse()
        {
            // Parsing happens once per cache cycle; call ClearResponseParsedCache to parse again.
            if (this.ResponseParsingIsComplete == false)
            {
                this.ParsedResponseValue = null;
                try
                {
                    if (ValidateTask())
                    {
                        JObject rss = JObject.Parse(this.ResponseContent);
                        // Only the cellset identifier is returned; axes and cells in the reply are
                        // ignored.
                        this.ParsedResponseValue = (string)rss["ID"];
                    }
                }
                catch (Exception ex)
                {
                    this.ResponseParseException = ex;
                }
            }
            this.ResponseParsingIsComplete = true;
        }

        public override Boolean ValidateTask()
        {
            // The status is captured once a response message is there and cached; success requires
            // 201 Created.
            if (_responseCodeIsSuccess == null && ResponseMessage != null) _responseCodeIsSuccess = ResponseMessage.StatusCode == HttpStatusCode.Created;
            return ResponseIsComplete && _responseCodeIsSuccess.GetValueOrDefault();
        }

        /// <summary>
        /// Clears the cache of the <see cref="ParsedResponseValue"/>.
        /// </summary>
        public void ClearResponseParsedCache()
        {
            this.ResponseParsingIsComplete = false;
            this.ParsedResponseValue = null;
        }
        #endregion
    }
}
