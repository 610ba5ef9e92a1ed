/*
 * Reads a plain-text count from a successful GET into a nullable uint.
 */
using System;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class SimpleListCountGetTask : RESTGetTaskBase, IResponseParseable<uint?>, IHasResponseParseException
    {
        public uint? ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete && !string.IsNullOrWhiteSpace(ResponseContent))
            {
                // Text that is not a valid unsigned number, such as "-1" or "12a", becomes 0, so 0
                // can mean either an empty list or unreadable content. Blank content leaves null.
                ParsedResponseValue = uint.TryParse(ResponseContent, out uint count) ? count : 0u;
                ClearResponseCache();
            }

            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = default(uint?);
        }
    }
}
