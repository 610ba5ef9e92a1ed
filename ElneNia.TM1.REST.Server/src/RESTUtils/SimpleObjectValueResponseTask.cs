using System;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    // In cases where object is a primitive type (e.g. string), their value is returned wrapped in a "value" attribute OR in cases such
    // as the object being a special string constant (i.e., 'NULL'), their value can be returned NOT wrapped in an attribute at all
    // HOWEVER, in both cases when executing a POST to retrieve an object's value, the raw response content is required
    // SO this ensures just a raw response get returned
    internal class SimpleObjectValueResponseTask : RESTGetTaskBase, IResponseParseable<string>, IHasResponseParseException
    {
        /// <summary>
        /// Clearing first means a repeated call after completion returns null.
        /// </summary>
        public string ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                ParsedResponseValue = null;
                // No JSON handling here; the content is passed through unchanged, including a bare
                // NULL constant.
                try { ParsedResponseValue = ResponseContent; }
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
