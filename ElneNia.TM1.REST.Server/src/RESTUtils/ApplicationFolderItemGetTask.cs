/*
 * Reads a single application folder item from a REST response into an AppEntryDto with Json.NET.
 * It stores any parse failure in ResponseParseException instead of throwing, and releases the
 * cached response afterward. It parses only once until ClearResponseParsedCache resets the
 * completion flag.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ElneNia.TM1.REST.Server.Applications.Dto;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class ApplicationFolderItemGetTask : RESTGetTaskBase, IResponseParseable<AppEntryDto>, IHasResponseParseException
    {
        #region IResponseParsable Implementation

        public AppEntryDto ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }
   

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try
                {
                    // The DTO is assigned only if deserialization returns normally, so an
                    // exception leaves it null.
                    this.ParsedResponseValue = JsonConvert.DeserializeObject<AppEntryDto>(this.ResponseContent);
                }
                catch (Exception e)
                {
                    this.ResponseParseException = e;
                }
                finally
                {
                    this.ClearResponseCache();
                }
            }

            // The flag is set even when validation fails, and such a call records no exception.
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
