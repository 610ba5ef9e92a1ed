/*
 * Collects the Name of each entry in the value array of a successful GET's JSON. An empty array
 * gives an empty list rather than null. A parse failure leaves the list as it was and records the
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class SimpleObjectNameListGetTask : RESTGetTaskBase, IResponseParseable<List<string>>, IHasResponseParseException
    {
        public List<string> ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try
                {
                    JObject responseJson = JObject.Parse(ResponseContent);
                    // A response with no value property makes this lookup null, so the call throws
                    // and the error lands in ResponseParseException.
                    if (responseJson["value"].HasValues)
                    {
                        JEnumerable<JToken> responseJsonChildren = responseJson["value"].Children();
                        // Capacity is set to the entry count; for example, three children give a
                        // list of three names in response order.
                        var parsedValues = new List<string>(responseJsonChildren.Count());
                        parsedValues.AddRange(responseJsonChildren.Select(value => StringConversion.ToStringValue(value["Name"])));

                        ParsedResponseValue = parsedValues;
                    }
                    else { ParsedResponseValue = new List<string>(0); }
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
