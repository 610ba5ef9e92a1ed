/*
 * Converts a REST chore listing into Chore objects tied to the task's connection. Each entry
 * supplies its name, start time, DST flag, active flag, execution mode and frequency, and its raw
 * JSON token is passed along too. An empty "value" array gives an empty list. Parse errors are
 * kept in ResponseParseException, the cached response is cleared whatever the outcome, and the
 * completion flag prevents repeat parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using ElneNia.Toolkit.Extensions;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class ChoreListGetTask : RESTGetTaskBase, IResponseParseable<List<Chore>>, IHasResponseParseException
    {
        #region IResponseParsable Implementation

        public List<Chore> ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }
        
        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try
                {
                    JObject responseObject;

                    responseObject = JObject.Parse(this.ResponseContent);
                    if (responseObject[ "value" ].HasValues)
                    {
                        var chores = new List<Chore>(responseObject[ "value" ].Children().Count());

                        chores.AddRange(responseObject[ "value" ]
                                           .Children()
                                           .Select(chore => new Chore(this.Connection, chore, chore[ "Name" ].ToStringValue(),
                                                                      chore[ "StartTime" ].ToDateTimeOffsetValue(), chore[ "DSTSensitive" ].ToBoolValue(),
                                                                      chore[ "Active" ].ToBoolValue(), chore[ "ExecutionMode" ].ToChoreExecutionMode(),
                                                                      chore[ "Frequency" ].ToTimespanValue())));

                        this.ParsedResponseValue = chores;
                    }
                    else
                    {
                        this.ParsedResponseValue = new List<Chore>(0);
                    }
                }
                catch (Exception e)
                {
                    // One entry whose field conversion throws aborts the whole list. The exception
                    // is recorded here and no partial list is assigned.
                    this.ResponseParseException = e;
                }
                finally
                {
                    this.ClearResponseCache();
                }
            }

            // Marked complete on every path, including a failed ValidateTask check that parses
            // nothing.
            this.ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            this.ResponseParsingIsComplete = false;
            this.ParsedResponseValue       = null;
        }

        #endregion
    }
}
