/*
 * Turns a JSON collection of hierarchy edges into a list of Edge objects exposed as
 * IEnumerable<IEdge>, hiding the base task's result members. ParseResponse fills the list once.
 * ClearResponseParsedCache clears the flag and the value so that a later call parses again, and a
 * 404 leaves the result null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using Newtonsoft.Json.Linq;

using ElneNia.TM1.REST.Server.RESTResponse;
using ElneNia.Toolkit.Extensions;
using ElneNia.Toolkit.Utils;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <inheritdoc />
    /// This workaround is required in order to mark ParentName as nullable and to make the weight property readable.
    internal class HierarchyEdgesGetTask : RESTGetTaskBase, IResponseParseable<IEnumerable<IEdge>>, IHasResponseParseException
    {
        #region Properties

        public new IEnumerable<IEdge> ParsedResponseValue { get; private set; }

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

                    // Parse the returned edges if there are any
                    if (responseData[@"value"].HasValues)
                    {
                        JEnumerable<JToken> edges = responseData[@"value"].Children();

                        // Count() walks the children once to presize the list before the loop
                        // walks them again.
                        List<IEdge> parsedEdges = new List<IEdge>(edges.Count());

                        foreach (JToken edge in edges)
                        {
                            // Edges keep their order from the response; for example, three
                            // children give a list of three edges in the same order.
                            parsedEdges.Add(new Edge(edge[@"ParentName"].ToStringValue(),
                                                     edge[@"ComponentName"].ToStringValue(),
                                                     edge[@"Weight"].ToDoubleValue()));
                        }

                        ParsedResponseValue = parsedEdges;
                    }
                    else // Create an empty edge List for hierarchies with no edges
                    {
                        // An empty array yields an empty list, so an existing hierarchy with no
                        // edges can be told apart from a 404, which leaves null.
                        ParsedResponseValue = new List<IEdge>(0);
                    }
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
