/*
 * Parses a chore's steps from a REST response into ChoreStep objects, each with a step number, a
 * process name and a list of process parameters. Each parameter becomes a string or numeric
 * parameter depending on the JSON type of its Value. When the request fails validation, a 400
 * reply carrying error code "248" sets HasUnsupportedStepType instead of producing a result. Both
 * branches store parse failures in ResponseParseException and clear the cached response afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using Newtonsoft.Json.Linq;

using ElneNia.Toolkit.Extensions;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class ChoreStepListGetTask : RESTGetTaskBase, IResponseParseable<List<ChoreStep>>, IHasResponseParseException
    {
        #region IResponseParsable Implementation

        public List<ChoreStep> ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }
        /// <summary>
        /// Reset to false only when a valid response is parsed; ClearResponseParsedCache leaves it
        /// unchanged.
        /// </summary>
        public bool HasUnsupportedStepType { get; private set; }

        public void ParseResponse()
        {
            if (!ResponseParsingIsComplete)
            {
                if (ValidateTask())
                {
                    // Reset before parsing, so a flag left from an earlier rejected request does
                    // not carry over to a successful one.
                    this.HasUnsupportedStepType = false;

                    try
                    {
                        JObject                   responseObject;
                        IEnumerable<JToken>       responseEntries;
                        IEnumerable<JToken>       stepParameters;
                        List<IProcessParameter>   processParameters;
                        IProcessParameter         parameter;
                        List<ChoreStep>           steps;

                        responseObject = JObject.Parse(this.ResponseContent);
                        if (responseObject[ "value" ].HasValues)
                        {
                            responseEntries = responseObject[ "value" ].Children();
                            steps           = new List<ChoreStep>(responseEntries.Count());

                            foreach (JToken step in responseEntries)
                            {
                                // A step without parameter values gets an empty enumeration and
                                // list, so the inner loop simply does not run.
                                if (step[ "Parameters" ].HasValues)
                                {
                                    stepParameters     = step[ "Parameters" ].Children();
                                    processParameters  = new List<IProcessParameter>(stepParameters.Count());
                                }
                                else
                                {
                                    stepParameters     = Enumerable.Empty<JToken>();
                                    processParameters  = new List<IProcessParameter>(0);
                                }

                                foreach (JToken stepParam in stepParameters)
                                {
                                    // The token type picks the parameter kind. For example,
                                    // {"Name":"pRegion","Value":"North"} makes a string parameter,
                                    // while {"Name":"pCount","Value":5} makes a numeric one read
                                    // as a double.
                                    if (stepParam[ "Value" ].Type == JTokenType.String)
                                    {
                                        parameter = new ProcessParameterString(stepParam[ "Name" ].ToStringValue(), null, stepParam[ "Value" ].ToStringValue());
                                    }
                                    else
                                    {
                                        parameter = new ProcessParameterNumeric(stepParam[ "Name" ].ToStringValue(), null, stepParam[ "Value" ].ToDoubleValue());
                                    }

                                    processParameters.Add(parameter);
                                }

                                // Every step is typed as Process, and the process name comes from
                                // the nested Process object.
                                steps.Add(new ChoreStep(step[ "Step" ].ToLongValue(), ChoreStepType.Process,
                                                        step[ "Process" ][ "Name" ].ToStringValue(), processParameters));
                            }

                            this.ParsedResponseValue = steps;
                        }
                        else
                        {
                            this.ParsedResponseValue = new List<ChoreStep>(0);
                        }
                    }
                    catch (Exception e)
                    {
                        this.ResponseParseException = e;
                    }
                    finally
                    {
                        this.ClearResponseCache();
                    }
                }

                // ValidateTask is called again here, and ResponseMessage is checked for null
                // before its status code is read.
                if (!ValidateTask() && ResponseMessage != null && ResponseMessage.StatusCode == HttpStatusCode.BadRequest)
                {
                    try
                    {
                        JObject responseObject;

                        responseObject = JObject.Parse(this.ResponseContent);
                        // A 400 body without an "error" object, or with a different code, leaves
                        // the flag false and records no exception.
                        if (responseObject[ "error" ] != null && responseObject[ "error" ][ "code" ].ToStringValue() == "248")
                        {
                            // HTTP Status 400 with error code 248: the chore holds a step type that is not supported
                            this.HasUnsupportedStepType = true;
                        }
                    }
                    catch (Exception e)
                    {
                        // A 400 body that is not valid JSON ends up here, as a parse exception on
                        // top of the failed request.
                        this.ResponseParseException = e;
                    }
                    finally
                    {
                        this.ClearResponseCache();
                    }
                }
            }

            // Reached on every path, so a second call neither re-reads the response nor changes
            // the flag.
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
