/*
 * Deserializes a document-contents REST response straight into a DocumentContentsDto with
 * Json.NET. The work happens only while the completion flag is false and the base ValidateTask
 * check passes. Errors are kept in ResponseParseException rather than thrown.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ElneNia.TM1.REST.Server.Applications.Dto;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class ApplicationDocumentContentGetTask : RESTGetTaskBase,
                                                       IResponseParseable<DocumentContentsDto>, IHasResponseParseException
    {
        #region IResponseParsable Implementation

        public DocumentContentsDto ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }
        

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try
                {
                    this.ParsedResponseValue = JsonConvert.DeserializeObject<DocumentContentsDto>(this.ResponseContent);
                }
                catch (Exception e)
                {
                    this.ResponseParseException = e;
                }
                finally
                {
                    // Runs whether or not deserialization succeeded, so the cached response is
                    // released once a parse has been attempted.
                    this.ClearResponseCache();
                }
            }

            // Set even when validation fails, so later calls return at once until
            // ClearResponseParsedCache resets it.
            this.ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            // Resets the flag and the DTO but leaves any earlier ResponseParseException in place.
            this.ResponseParsingIsComplete = false;
            this.ParsedResponseValue       = null;
        }

        #endregion
    }
}
