/*
 * Builds name and alias pairs from the value array of a successful GET's JSON, one Tuple per entry
 * in response order. An empty array gives an empty list. A missing value property or malformed
 * JSON is recorded in ResponseParseException, and ClearResponseCache runs after every parsing
 * attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class SubsetAndAliasListGetTask : RESTGetTaskBase, IResponseParseable<List<Tuple<string, string>>>, IHasResponseParseException
    {
        public List<Tuple<string, string>> ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try {
                    JObject responseJson = JObject.Parse(ResponseContent);
                    if (responseJson["value"].HasValues) {
                        JEnumerable<JToken> responseJsonChildren = responseJson["value"].Children();
                        var parsedValues = new List<Tuple<string, string>>(responseJsonChildren.Count());
                        // Item1 is the entry's Name and Item2 its Alias, each passed through the
                        // string converter.
                        parsedValues.AddRange(responseJsonChildren.Select(value => new Tuple<string, string>(StringConversion.ToStringValue(value["Name"]), StringConversion.ToStringValue(value["Alias"]))));
                        
                        ParsedResponseValue = parsedValues;
                    }
                    else { ParsedResponseValue = new List<Tuple<string, string>>(0); }
                }
                catch (Exception parseEx) { ResponseParseException = parseEx; }
                finally { ClearResponseCache(); }
            }

            // Flagged complete on every call, so ClearResponseParsedCache must run before a new
            // response can be parsed.
            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }
    }
}
