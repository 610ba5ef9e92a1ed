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
                    if (responseJson["value"].HasValues)
                    {
                        JEnumerable<JToken> responseJsonChildren = responseJson["value"].Children();
                        var parsedValues = new List<ServerThread>(responseJsonChildren.Count());
                        // One malformed thread makes the whole list fail and stay null, since the
                        // error is caught outside the loop.
                        parsedValues.AddRange(responseJsonChildren.Select(thread => new ServerThread(
                            threadID:     PrimitiveConversion.ToUlongValue  (thread["ID"]),
                            sessionID:   PrimitiveConversion.ToUlongValue  (thread["Session"].HasValues ? thread["Session"]["ID"] : 0),
                            type:         EnumConversion.ToThreadType(thread["Type"]),
                            threadName:      StringConversion.ToStringValue(thread["Name"]),
                            context:         StringConversion.ToStringValue(thread["Context"]),
                            state:        EnumConversion.ToThreadState       (thread["State"]),
                            stateParsed:  StringConversion.ToStringValue(thread["State"]),
                            function:        StringConversion.ToStringValue(thread["Function"]),
                            objectType:      StringConversion.ToStringValue(thread["ObjectType"]),
                            objectName:      StringConversion.ToStringValue(thread["ObjectName"]),
                            rLocks:       PrimitiveConversion.ToUintValue   (thread["RLocks"]),
                            ixLocks:      PrimitiveConversion.ToUintValue   (thread["IXLocks"]),
                            wLocks:       PrimitiveConversion.ToUintValue   (thread["WLocks"]),
                            elapsedTime:     DateConversion.ToTimespanValue (thread["ElapsedTime"]),
                            waitTime:        DateConversion.ToTimespanValue (thread["WaitTime"]),
                            info:            StringConversion.ToStringValue(thread["Info"])
                        )));

                        ParsedResponseValue = parsedValues;
                    }
                    else { ParsedResponseValue = new List<ServerThread>(0); }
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
