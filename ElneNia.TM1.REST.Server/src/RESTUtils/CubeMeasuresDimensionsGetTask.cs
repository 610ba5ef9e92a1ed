/*
 * Maps each cube in a REST response to the name of its measures dimension, in a dictionary keyed
 * by cube name. An explicit MeasuresDimension object on the entry wins. Failing that, the last
 * entry of the cube's Dimensions array is used, and a cube with neither maps to null. An empty
 * "value" array gives an empty dictionary, and parse failures go to ResponseParseException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using ElneNia.Toolkit.Extensions;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// Retrieves and parses REST API response content that defines the measures dimension and dimensions of a measures dimension for the specified cube from one TM1 server.
    /// </summary>
    internal class CubeMeasuresDimensionsGetTask : RESTGetTaskBase, IResponseParseable<Dictionary<string, string>>,
                                                   IHasResponseParseException
    {
        #region IResponseParsable Implementation

        public Dictionary<string, string> ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            if (!ResponseParsingIsComplete)
            {
                if (ValidateTask())
                {
                    try
                    {
                        JObject responseObject;
                        
                        responseObject = JObject.Parse(this.ResponseContent);
                        // A missing "value" property throws here, and the exception is recorded
                        // below.
                        if (responseObject[ "value" ].HasValues)
                        {
                            JObject dimension;

                            var responseEntries = responseObject[ "value" ].Children();
                            var parsableEntries = new Dictionary<string, string>(responseEntries.Count());

                            foreach (JToken entry in responseEntries)
                            {
                                // The as cast turns a JSON null or any non-object
                                // MeasuresDimension into null, so such entries fall through to the
                                // Dimensions rule.
                                dimension = entry[ "MeasuresDimension" ] as JObject;

                                if (dimension != null)
                                {
                                    parsableEntries.TryAdd(entry[ "Name" ].ToStringValue(), dimension[ "Name" ].ToStringValue());
                                }
                                else if (entry[ "Dimensions" ].HasValues)
                                {
                                    // Example: a cube "Sales" with Dimensions Region, Month and
                                    // Measure, and no MeasuresDimension object, maps to "Measure".
                                    // The result depends on the order of that array in the
                                    // response.
                                    var targetDims = entry[ "Dimensions" ].Children().LastOrDefault();

                                    // If the last dimension is an empty object, the cube maps to
                                    // null instead of reading a missing Name.
                                    parsableEntries.TryAdd(entry[ "Name" ].ToStringValue(), targetDims != null && targetDims.HasValues ? targetDims[ "Name" ].ToStringValue() : null);
                                }
                                else
                                {
                                    parsableEntries.TryAdd(entry[ "Name" ].ToStringValue(), null);
                                }
                            }

                            this.ParsedResponseValue = parsableEntries;
                        }
                        else
                        {
                            this.ParsedResponseValue = new Dictionary<string, string>(0);
                        }
                    }
                    catch (Exception e)
                    {
                        this.ResponseParseException = e;
                    }
                    finally
                    {
                        // The cached response is released whether or not parsing succeeded.
                        this.ClearResponseCache();
                    }
                }
            }

            // Set even when validation fails. No status code is examined, so the dictionary then
            // stays null with no exception recorded.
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
