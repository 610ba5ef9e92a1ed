/*
 * Keeps a successful GET's raw response text as the setting value, with no JSON parsing. Empty or
 * whitespace content leaves the value null and skips ClearResponseCache, though the task is still
 * flagged complete.
 */
using System;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class SimpleConfigurationSettingValueGetTask : RESTGetTaskBase, IResponseParseable<string>, IHasResponseParseException
    {
        public string ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete && !string.IsNullOrWhiteSpace(ResponseContent)){
                ParsedResponseValue = ResponseContent;
                ClearResponseCache();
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
