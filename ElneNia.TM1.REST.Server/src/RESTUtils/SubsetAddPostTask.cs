/*
 * Creates a subset over the REST API as a POST task and reads the created subset back from the
 * reply. ParseToRequestBody turns the subset and server version into a JSON body, ValidateTask
 * accepts only 201 Created, and ParseResponse builds an ISubset from the returned JSON, then
 * disposes the response.
 */
using Newtonsoft.Json.Linq;
using ElneNia.Toolkit;
using ElneNia.TM1.REST.AdminHost.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class SubsetAddPostTask : RESTPostTaskBase, IRequestParseable<Tuple<ISubset, Version>>, IResponseParseable<ISubset>, IHasResponseParseException
    {
        /// <summary>
        /// Caches the Created check for this class; it is separate from the private field of the
        /// same name in the base class.
        /// </summary>
        private bool? _responseCodeIsSuccess;

        public Tuple<ISubset, Version> RequestContent { get; set; }

        public void ParseToRequestBody()
        {
            var subset = RequestContent.Item1;

            // ExpandAbove is sent only at or above the version constant; bool.ToString gives True
            // or False, which is lowercased into a JSON literal.
            string expandAbove = RequestContent.Item2.CompareTo(RESTConstants.ProductVersion_PA_2_0_4) >= 0 ?
                ",\"ExpandAbove\":" + subset.ExpandAbove.ToString().ToLowerInvariant() : "";

            // A null Expression or Alias becomes an empty string, so Name A with a recent version
            // yields {"Name":"A","Expression":"","Alias":"","ExpandAbove":false}.
            RequestBody = new StringContent("{\"Name\":\"" + RESTTools.ToJsonString(subset.Name) + "\",\"Expression\":\"" + RESTTools.ToJsonString(subset.Expression ?? "") + "\",\"Alias\":\"" + RESTTools.ToJsonString(subset.SelectedAlias ?? "") + "\"" + expandAbove + "}");
            RequestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }


        public string RequestParsedContent { get; private set; }
        public bool RequestParsingIsComplete { get; private set; }
        public Exception RequestParseException { get; private set; }

        public void ClearRequestParsedCache()
        {
            RequestParsingIsComplete = false;
            RequestParsedContent = null;
        }






        public ISubset ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        /// <summary>
        /// Parses the contents of the response into a Subset object
        /// </summary>
        public void ParseResponse()
        {
            // If validation fails, nothing is parsed, but the flag below is still set, so later
            // calls do nothing until ClearResponseParsedCache.
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                ParsedResponseValue = null;
                try
                {
                    JObject data = JObject.Parse(ResponseContent);

                    // A missing or blank Name leaves ParsedResponseValue null without raising an
                    // exception.
                    if (!string.IsNullOrWhiteSpace((string)data["Name"]))
                    {
                        // Private or public comes from the query path; ExpandAbove is read only
                        // when the query text mentions it, and a missing element count gives 0.
                        ParsedResponseValue = new Subset(
                            StringConversion.ToStringValue(data["Name"], null),
                            StringConversion.ToStringValue(data["UniqueName"], null),
                            StringConversion.ToStringValue(data["Alias"], null),
                            StringConversion.ToStringValue(data["Expression"], null),
                            RESTQuery.Contains("/PrivateSubsets") ? SubsetType.Private : SubsetType.Public,
                            RESTQuery.Contains("ExpandAbove") && PrimitiveConversion.ToBoolValue(data["ExpandAbove"], false),
                            PrimitiveConversion.ToIntValue(data["Elements@odata.count"], 0));
                    }
                }
                catch (Exception ex)
                {
                    ResponseParseException = ex;
                }
                finally
                {
                    // Runs even after a parse error; the cached Created result keeps ValidateTask
                    // true once the response is gone.
                    ClearResponseCache();
                }
            }

            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }

        public override bool ValidateTask()
        {
            // Stays unset while no response exists, so an early check does not fix the result at
            // false.
            if (_responseCodeIsSuccess == null && ResponseMessage != null)
                _responseCodeIsSuccess = ResponseMessage.StatusCode == HttpStatusCode.Created;

            return ResponseIsComplete && _responseCodeIsSuccess.GetValueOrDefault();
        }
    }
}
