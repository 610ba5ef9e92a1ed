/*
 * Builds the element list of a dimension or hierarchy from a JSON response, including each
 * element's attributes and edges, and exposes it as List<IElement>, hiding the base task's result
 * members. ParseResponse does its work once, until ClearResponseParsedCache resets it. An empty
 * value array gives an empty list, a 404 gives null, and any parse error is stored in
 * ResponseParseException.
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
    /// This workaround is required in order to apply the proper CaseAndSpaceInsensitive comparer.
    internal class HierarchyElementsGetTask : RESTGetTaskBase, IResponseParseable<List<IElement>>, IHasResponseParseException
    {
        #region Properties

        public new List<IElement> ParsedResponseValue { get; private set; }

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

                    // Parse the returned elements if there are any
                    if (responseData[@"value"].HasValues)
                    {
                        JEnumerable<JToken> elements = responseData[@"value"].Children();

                        // Count() enumerates the children once to presize the list, and the
                        // foreach then walks them again.
                        List<IElement> parsedElements = new List<IElement>(elements.Count());

                        foreach (JToken el in elements)
                        {
                            // Attributes are copied into a dictionary keyed by
                            // CaseAndSpaceInsensitiveComparer, or into an empty dictionary with
                            // the same comparer, so every element gets a non-null dictionary. If
                            // two names are equal under the comparer, the copy throws and the
                            // whole list is abandoned.
                            Dictionary<string, object> attributes = el[@"Attributes"] != null && el[@"Attributes"].HasValues ? new Dictionary<string, object>(el[@"Attributes"].ToObject<Dictionary<string, object>>(), new CaseAndSpaceInsensitiveComparer()) : new Dictionary<string, object>(0, new CaseAndSpaceInsensitiveComparer());
                            List<Edge> edges = new List<Edge>();
                            if (el[@"Edges"] != null && el[@"Edges"].HasValues)
                            {
                                // A missing ParentName becomes String.Empty; for example, an edge
                                // with no ParentName, ComponentName A and Weight 1 yields Edge("",
                                // "A", 1).
                                edges = el[@"Edges"].Children().Select<JToken, Edge>(x => new Edge(x[@"ParentName"] == null ? String.Empty : x[@"ParentName"].ToString(), x[@"ComponentName"].ToString(), x[@"Weight"].ToDoubleValue())).ToList();
                            }
                            // Elements without Edges get an empty list rather than null.
                            parsedElements.Add(new Element(el[@"Name"].ToStringValue(),
                                                           el[@"Index"].ToIntValue(),
                                                           el[@"Level"].ToIntValue(),
                                                           el[@"Type"].ToElementType(),
                                                           el[@"UniqueName"].ToStringValue(),
                                                           attributes,
                                                           edges));
                        }

                        ParsedResponseValue = parsedElements;
                    }
                    else // Create an empty element List for dimensions / hierarchies with no elements
                    {
                        ParsedResponseValue = new List<IElement>(0);
                    }
                }
                catch (Exception ex)
                {
                    // Because the loop sits inside the try, one bad element discards all elements
                    // parsed so far, and ParsedResponseValue keeps its earlier value.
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
            // ResponseParseException is not reset here.
            ParsedResponseValue = null;
        }

        #endregion
    }
}
