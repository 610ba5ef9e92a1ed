/*
 * Reads the value property of a successful GET's JSON object as a string. Blank content or a blank
 * value leaves null, and any parse error is recorded in ResponseParseException.
 */
using System;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class SimpleObjectValueGetTask : RESTGetTaskBase, IResponseParseable<string>, IHasResponseParseException
    {
        public string ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            // Any path that does not parse leaves null; a call made after completion keeps the
            // earlier value.
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                // Cleared first so that a skipped or failed parse never shows a value from an
                // earlier response.
                ParsedResponseValue = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(ResponseContent))
                    {
                        JObject responseJson = JObject.Parse(ResponseContent);
                        // A number such as 42 is cast to "42", while an object or array value
                        // makes the cast throw and is recorded as a parse error.
                        if (!string.IsNullOrWhiteSpace((string)responseJson["value"])) { ParsedResponseValue = (string)responseJson["value"]; }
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
