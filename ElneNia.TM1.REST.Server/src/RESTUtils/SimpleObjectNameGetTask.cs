/*
 * Pulls the Name property out of a successful GET's JSON object. Blank content, a missing Name or
 * a blank Name all leave ParsedResponseValue null, and a JSON parse error is kept in
 * ResponseParseException.
 */
using System;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class SimpleObjectNameGetTask : RESTGetTaskBase, IResponseParseable<string>, IHasResponseParseException
    {
        public string ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            // A call made after completion keeps the earlier name; ClearResponseParsedCache is
            // needed to parse again.
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                // Cleared first so that a failed parse cannot leave a name from an earlier
                // response.
                ParsedResponseValue = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(ResponseContent))
                    {
                        JObject responseJson = JObject.Parse(ResponseContent);
                        // Casting a missing property to string yields null, which the blank check
                        // rejects.
                        if (!string.IsNullOrWhiteSpace((string)responseJson["Name"])) { ParsedResponseValue = (string)responseJson["Name"]; }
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
