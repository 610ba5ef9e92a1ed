/*
 * Builds one subset description from a JSON reply, and takes its public or private kind from the
 * request path rather than from the body. ParseResponse works only after ValidateTask passes, and
 * only until it marks itself complete; ClearResponseParsedCache resets that flag. Parse errors go
 * to ResponseParseException instead of being thrown. The raw reply is cleared in every case, so
 * parsing again needs a fresh request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// Builds one Subset from the reply. A blank "Name" leaves null with no error.
    /// </summary>
    internal class SubsetInfoGetTask : RESTGetTaskBase, IResponseParseable<ISubset>, IHasResponseParseException
    {
        public ISubset ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                // Reset first, so a failed parse ends with null rather than an older subset.
                ParsedResponseValue = null;
                try
                {
                    JObject responseJson = JObject.Parse(ResponseContent);
                    if (!string.IsNullOrWhiteSpace((string)responseJson["Name"]))
                    {
                        int count = 0;
                        List<string> subsetElementList = new List<string>();
                        if (responseJson.ContainsKey("Elements"))
                        {
                            JEnumerable<JToken> elements = responseJson["Elements"].Children();
                            count = elements.Count();
                            // Throws on any element without "Name", which drops the whole subset.
                            subsetElementList = elements.Select(x => x["Name"].ToString()).ToList();
                        }
                        else if (responseJson.ContainsKey("Elements@odata.count"))
                        {
                            count = PrimitiveConversion.ToIntValue(responseJson["Elements@odata.count"]);
                        }
                        
                        // Private only when the query path contains /PrivateSubsets(. ExpandAbove
                        // is read only when the query mentions it, so otherwise a true field in
                        // the reply still yields false.
                        ParsedResponseValue = new Subset(
                            StringConversion.ToStringValue(responseJson["Name"]),
                            StringConversion.ToStringValue(responseJson["UniqueName"]),
                            StringConversion.ToStringValue(responseJson["Alias"]),
                            StringConversion.ToStringValue(responseJson["Expression"]),
                            RESTQuery.Contains(@"/PrivateSubsets(") ? SubsetType.Private : SubsetType.Public,
                            RESTQuery.Contains(@"ExpandAbove") && PrimitiveConversion.ToBoolValue(responseJson["ExpandAbove"]),
                            count,
                            subsetElementList
                        );
                    }
                }
                catch (Exception parseEx) { ResponseParseException = parseEx; }
                finally { ClearResponseCache(); }
            }

            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }
    }
}
