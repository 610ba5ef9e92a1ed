/*
 * Parses a single hierarchy edge (parent name, component name and weight) from a JSON response
 * into an Edge exposed as IEdge, hiding the base task's result members. Parsing runs once, until
 * ClearResponseParsedCache resets the flag and the value.
 */
using System;
using System.Net;

using Newtonsoft.Json.Linq;

using ElneNia.TM1.REST.Server.RESTResponse;
using ElneNia.Toolkit.Extensions;
using ElneNia.Toolkit.Utils;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <inheritdoc />
    /// This workaround is required in order to mark ParentName as nullable and to make the weight property readable.
    internal class HierarchyEdgeGetTask : RESTGetTaskBase, IResponseParseable<IEdge>, IHasResponseParseException
    {
        #region Properties

        public new IEdge ParsedResponseValue { get; private set; }

        public new bool ResponseParsingIsComplete { get; private set; }

        public new Exception ResponseParseException { get; private set; }

        #endregion Properties

        #region Override Methods

        public new void ParseResponse()
        {
            // Validate response
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try
                {
                    JObject responseData = JObject.Parse(ResponseContent);
                    // The three properties are read straight from the root object. A parse or
                    // conversion error is stored in ResponseParseException instead of propagating.
                    ParsedResponseValue = new Edge(responseData[@"ParentName"].ToStringValue(),
                                             responseData[@"ComponentName"].ToStringValue(),
                                             responseData[@"Weight"].ToDoubleValue());
                }
                catch (Exception ex)
                {
                    ResponseParseException = ex;
                }
            }
            else if (!ResponseParsingIsComplete)
            {
                if (ResponseMessage?.StatusCode == HttpStatusCode.NotFound)
                {
                    // A 404 leaves the result null. Any other failed validation leaves the result
                    // untouched but still sets the completion flag.
                    ParsedResponseValue = null;
                    ClearResponseCache();
                }
            }

            ResponseParsingIsComplete = true;
        }

        public new void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            // ResponseParseException is not reset here.
            ParsedResponseValue = null;
        }

        #endregion
    }
}
