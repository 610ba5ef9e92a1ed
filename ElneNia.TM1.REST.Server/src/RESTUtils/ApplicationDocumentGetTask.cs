/*
 * Deserializes an application document REST response into an AppDocumentDto with Json.NET. A
 * failed parse leaves the DTO null and records the exception. The completion flag keeps
 * ParseResponse from repeating work until ClearResponseParsedCache is called.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ElneNia.TM1.REST.Server.Applications.Dto;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class ApplicationDocumentGetTask : RESTGetTaskBase, IResponseParseable<AppDocumentDto>, IHasResponseParseException
    {
        #region IResponseParsable Implementation

        public AppDocumentDto ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try
                {
                    this.ParsedResponseValue = JsonConvert.DeserializeObject<AppDocumentDto>(this.ResponseContent);
                }
                catch (Exception e)
                {
                    this.ResponseParseException = e;
                }
                finally
                {
                    // The finally block clears the cached response after both success and failure.
                    this.ClearResponseCache();
                }
            }

            // Also reached when ValidateTask fails, which likewise marks parsing as done with no
            // value.
            this.ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            // ResponseParseException is not reset here, so a stale exception can outlive a cleared
            // result.
            this.ResponseParsingIsComplete = false;
            this.ParsedResponseValue       = null;
        }

        #endregion
    }
}
