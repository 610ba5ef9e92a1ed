/*
 * Reads one subset element from a JSON response and exposes it as an Element, hiding the base
 * task's parse result, completion flag and exception with its own. ParseResponse does its work
 * once, until ClearResponseParsedCache resets it. It accepts either a wrapper whose value array
 * holds the element row or a bare element object. A 404 and a parse failure lead to separate
 * outcomes.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Newtonsoft.Json.Linq;

using ElneNia.TM1.REST.Server.RESTResponse;
using ElneNia.Toolkit.Extensions;
using ElneNia.Toolkit.Utils;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class GetSubsetElementGetTask : RESTGetTaskBase, IResponseParseable<Element>, IHasResponseParseException
    {
        #region Properties

        public new Element ParsedResponseValue { get; private set; }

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
                    // If there is any object inside the row array, parse it as the only row
                    if (responseData[@"value"] != null && responseData[@"value"].HasValues)
                    {
                        responseData = responseData[@"value"].First as JObject;
                    }
                    else if (responseData[@"value"] is JArray)
                    {
                        // An empty row array means the element is not in the subset
                        responseData = null;
                    }

                    // No element parsed - the requested element does not exist in the dimension / hierarchy /subset
                    if (responseData == null)
                    {
                        // Leaves the value null and skips the rest of the parsing, so an empty
                        // value array reads as an element that is not in the subset.
                        ParsedResponseValue = null;
                        return;
                    }

                    // Parse the element in the response
                    if(responseData[@"Attributes"] != null && responseData[@"Attributes"].HasValues) // Attributes may be null when retrieving 'absolute' subset data
                    {
                        // Copies the attributes into a dictionary keyed by
                        // CaseAndSpaceInsensitiveComparer. If two attribute names are equal under
                        // that comparer, the copy throws and the catch below records the
                        // exception.
                        Dictionary<string, object> attributes = responseData[@"Attributes"] != null && responseData[@"Attributes"].HasValues ? new Dictionary<string, object>(responseData[@"Attributes"].ToObject<Dictionary<string, object>>(), new CaseAndSpaceInsensitiveComparer()) : new Dictionary<string, object>(0, new CaseAndSpaceInsensitiveComparer());
                        ParsedResponseValue = new Element(responseData[@"Name"].ToString(),
                                                      responseData[@"Index"].ToIntValue(),
                                                      responseData[@"Level"].ToIntValue(),
                                                      responseData[@"Type"].ToElementType(),
                                                      responseData[@"UniqueName"].ToString(),
                                                      attributes);
                    }
                    else
                    {
                        // When there are no attributes, the Element constructor that takes no
                        // attribute dictionary is used.
                        ParsedResponseValue = new Element(responseData[@"Name"].ToString(),
                                              responseData[@"Index"].ToIntValue(),
                                              responseData[@"Level"].ToIntValue(),
                                              responseData[@"Type"].ToElementType(),
                                              responseData[@"UniqueName"].ToString());
                    }
                }
                catch (Exception ex)
                {
                    // A failed parse keeps the previous ParsedResponseValue and still marks
                    // parsing as complete.
                    ResponseParseException = ex;
                }
            }
            else if (!ResponseParsingIsComplete)
            {
                if (ResponseMessage?.StatusCode == HttpStatusCode.NotFound)
                {
                    // A 404 yields a default-constructed Element rather than null, so callers can
                    // tell a missing resource from an element that is absent from the subset.
                    ParsedResponseValue = new Element();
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
