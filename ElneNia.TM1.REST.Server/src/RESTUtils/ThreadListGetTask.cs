/*
 * Converts a server's thread list reply into ServerThread objects, one for each entry in its
 * "value" array. ParseResponse runs only after ValidateTask passes, and only until the completion
 * flag is set; ClearResponseParsedCache resets that flag. Conversion errors are stored in
 * ResponseParseException, and the raw reply is cleared whether or not parsing works.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// Turns each entry in "value" into a ServerThread.
    /// </summary>
    internal class ThreadListGetTask : RESTGetTaskBase, IResponseParseable<List<ServerThread>>, IHasResponseParseException
    {
        public List<ServerThread> ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try
                {
                    JObject responseJson = JObject.Parse(ResponseContent);
                    // A reply without a "value" key throws here, and the error is stored. An empty
                    // array gives an empty list, not null.
                    if (responseJson["value"].HasValues)
                    {
                        JEnumerable<JToken> responseJsonChildren = responseJson["value"].Children();
                        // Sized to the thread count up front. A thread whose Session has no values
                        // gets session ID 0. State is read twice: once as the enum and once as its
                        // raw text.
                        var parsedValues = new List<ServerThread>(responseJsonChildren.Count());
                        // One malformed thread makes the whole list fail and stay null, since the
                        // error is caught outside the loop.
                        parsedValues.AddRange(responseJsonChildren.Select(thread => new ServerThread(
                            PrimitiveConversion.ToUlongValue  (thread["ID"]),
                            PrimitiveConversion.ToUlongValue  (thread["Session"].HasValues ? thread["Session"]["ID"] : 0),
                            EnumConversion.ToThreadType(thread["Type"]),
                            StringConversion.ToStringValue(thread["Name"]),
                            StringConversion.ToStringValue(thread["Context"]),
                            EnumConversion.ToThreadState       (thread["State"]),
                            StringConversion.ToStringValue(thread["State"]),
                            StringConversion.ToStringValue(thread["Function"]),
                            StringConversion.ToStringValue(thread["ObjectType"]),
                            StringConversion.ToStringValue(thread["ObjectName"]),
                            PrimitiveConversion.ToUintValue   (thread["RLocks"]),
                            PrimitiveConversion.ToUintValue   (thread["IXLocks"]),
                            PrimitiveConversion.ToUintValue   (thread["WLocks"]),
                            DateConversion.ToTimespanValue (thread["ElapsedTime"]),
                            DateConversion.ToTimespanValue (thread["WaitTime"]),
                            StringConversion.ToStringValue(thread["Info"])
                        )));

                        // Assigned only after every thread converts. On failure the value stays as
                        // it was, because this method does not reset it first.
                        ParsedResponseValue = parsedValues;
                    }
                    else { ParsedResponseValue = new List<ServerThread>(0); }
                }
                catch (Exception parseEx) { ResponseParseException = parseEx; }
                finally { ClearResponseCache(); }
            }

            // Set even when validation fails, so a later call does nothing until the cache is
            // cleared.
            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }
    }
}
