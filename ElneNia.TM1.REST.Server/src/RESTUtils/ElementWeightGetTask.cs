using System;
using System.Net;

using Newtonsoft.Json.Linq;

using ElneNia.TM1.REST.Server.RESTResponse;
using ElneNia.Toolkit.Extensions;
using ElneNia.Toolkit.Utils;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <inheritdoc />
    /// This workaround is required, because ParsedResponseValue can be null, which is indistinguishable by the original logic.
    /// Because the overridden one is only used by the InformEdgeWeight function, it should only impact that one.
    internal class ElementWeightGetTask : RESTGetTaskBase, IResponseParseable<double?>, IHasResponseParseException
    {
        #region Properties

        /// <summary>
        /// Hides the base value so a null weight can be stored apart from a parsed one; callers
        /// must hold this type to see it.
        /// </summary>
        public new double? ParsedResponseValue { get; private set; }

        public new bool ResponseParsingIsComplete { get; private set; }

        public new Exception ResponseParseException { get; private set; }
        #endregion Properties
        
        #region Override Methods

        /// <summary>
        /// Runs once per fetched reply; a second call is a no-op until ClearResponseParsedCache
        /// resets the flag.
        /// </summary>
        public new void ParseResponse()
        {
            // Validate response
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try
                {
                    JObject responseData = JObject.Parse(ResponseContent);
                    ParsedResponseValue = responseData[@"Weight"].ToDoubleValue();
                }
                catch (Exception ex)
                {
                    // Failures are kept, not thrown, and parsing still counts as complete
                    // afterwards.
                    ResponseParseException = ex;
                }
            }
            else if (!ResponseParsingIsComplete)
            {
                // A 404 leaves the value null and drops the cached reply; other failed statuses
                // keep the reply.
                if (ResponseMessage?.StatusCode == HttpStatusCode.NotFound)
                {
                    ParsedResponseValue = null;
                    ClearResponseCache();
                }
            }

            ResponseParsingIsComplete = true;
        }

        public new void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }

        #endregion
    }
}
