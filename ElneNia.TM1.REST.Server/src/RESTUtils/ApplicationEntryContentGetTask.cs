/*
 * Deserializes an application entry's contents from a REST response into an EntryContentsDto with
 * Json.NET. Any deserialization error is caught into ResponseParseException, and the cached
 * response is cleared either way. The completion flag makes repeat calls no-ops until it is reset.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ElneNia.TM1.REST.Server.Applications.Dto;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class ApplicationEntryContentGetTask : RESTGetTaskBase,
                                                    IResponseParseable<EntryContentsDto>, IHasResponseParseException
    {
        #region IResponseParsable Implementation

        public EntryContentsDto ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }


        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try
                {
                    this.ParsedResponseValue = JsonConvert.DeserializeObject<EntryContentsDto>(this.ResponseContent);
                }
                catch (Exception e)
                {
                    this.ResponseParseException = e;
                }
                finally
                {
                    // Because the content is cleared here, the raw response text is gone once this
                    // method has run.
                    this.ClearResponseCache();
                }
            }

            // Set on every path, including a failed ValidateTask check, which leaves
            // ParsedResponseValue null.
            this.ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            this.ResponseParsingIsComplete = false;
            this.ParsedResponseValue       = null;
        }

        #endregion
    }
}
