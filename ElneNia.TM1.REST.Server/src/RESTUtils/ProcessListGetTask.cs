/*
 * Turns the JSON body of a REST GET response into a list of Process objects, one for each element
 * of the "value" array, each with its parameters, variables, UI data strings and data source
 * settings. ParseResponse validates the task and checks the completion flag first. It then stores
 * either the parsed list or the caught exception, always clears the raw response cache, and
 * finally marks parsing complete. ClearResponseParsedCache resets the flag and the result so that
 * a later ParseResponse call does the work again.
 */
using ElneNia.TM1.REST.AdminHost.Base;
using ElneNia.TM1.REST.AdminHost.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class ProcessListGetTask : RESTGetTaskBase, IResponseParseable<List<Process>>, IHasResponseParseException
    {
        #region IResponseParseable<List<Process>> Members

        public List<Process> ParsedResponseValue { get; private set; }

        public bool ResponseParsingIsComplete { get; private set; }

        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            // If validation fails or a parse already finished, nothing is parsed, but the flag
            // below is still set. ParsedResponseValue then keeps its earlier value, which is null
            // before any successful parse.
            if (ValidateTask() && !this.ResponseParsingIsComplete)
            {
                try
                {
                    var responseObject = JObject.Parse(this.ResponseContent);

                    // A body whose "value" array is empty takes the else branch and yields an
                    // empty list rather than null. A body with no "value" key at all throws here
                    // and ends up in ResponseParseException.
                    if (responseObject["value"].HasValues)
                    {
                        var processList = responseObject["value"].Children();
                        var parseResult = new List<Process>(processList.Count());
                        foreach (JToken processObject in processList)
                        {
                            // Starts as an empty list, so a process without parameters still gets
                            // a non-null collection.
                            var parameters = new List<IProcessParameter>(0);

                            if (processObject["Parameters"].HasValues)
                            {
                                var processParameters = processObject["Parameters"].Children();
                                parameters = new List<IProcessParameter>(processParameters.Count());
                                foreach (JToken parameterObject in processParameters)
                                {
                                    // The JSON token type of "Value" decides the parameter kind. A
                                    // string token such as "abc" makes a string parameter. Any
                                    // other token, for example 5 or 2.5, is read as a double
                                    // through PrimitiveConversion.
                                    if (parameterObject["Value"].Type == JTokenType.String)
                                    {
                                        parameters.Add(new ProcessParameterString(
                                            StringConversion.ToStringValue(parameterObject["Name"]),
                                            StringConversion.ToStringValue(parameterObject["Prompt"]),
                                            StringConversion.ToStringValue(parameterObject["Value"])));
                                    }
                                    else
                                    {
                                        parameters.Add(new ProcessParameterNumeric(
                                            StringConversion.ToStringValue(parameterObject["Name"]),
                                            StringConversion.ToStringValue(parameterObject["Prompt"]),
                                            PrimitiveConversion.ToDoubleValue(parameterObject["Value"])));
                                    }
                                }
                            }

                            // Like the parameters, this defaults to an empty list when "Variables"
                            // has no children.
                            var variables = new List<IProcessVariable>();
                            if (processObject["Variables"].HasValues)
                            {
                                var processVariables = processObject["Variables"].Children();
                                variables = new List<IProcessVariable>(processVariables.Count());
                                foreach (JToken variableObject in processVariables)
                                {
                                    variables.Add(new ProcessVariable(
                                        StringConversion.ToStringValue(variableObject["Name"]),
                                        StringConversion.ToStringValue(variableObject["Type"]),
                                        PrimitiveConversion.ToIntValue(variableObject["Position"])
                                        ));
                                }
                            }
                            // Keeps one string for each VariablesUIData entry, in the same order
                            // as the JSON.
                            var variablesUIData = (from x in processObject["VariablesUIData"] select StringConversion.ToStringValue(x)).ToList();


                            // When "DataSource" has no values, the process gets a default
                            // ProcessDatasource instead of null.
                            IProcessDatasource dataSource = new ProcessDatasource();
                            if (processObject["DataSource"].HasValues)
                            {
                                // The member names below must match the JSON keys exactly,
                                // including case. Type is capitalised while the other keys are
                                // camel case. Any key that is absent falls back to the default
                                // passed to GetValue.
                                dynamic dataSourceResponse = processObject["DataSource"];
                                dataSource = new ProcessDatasource
                                {
                                    DatasourceType = GetValue(dataSourceResponse.Type, string.Empty),
                                    DataSourceNameForServer = GetValue(dataSourceResponse.dataSourceNameForServer, string.Empty),
                                    DataSourceNameForClient = GetValue(dataSourceResponse.dataSourceNameForClient, string.Empty),
                                    AsciiDecimalSeparator = GetValue(dataSourceResponse.asciiDecimalSeparator, string.Empty),
                                    AsciiDelimiterChar = GetValue(dataSourceResponse.asciiDelimiterChar, string.Empty),
                                    AsciiDelimiterType = GetValue(dataSourceResponse.asciiDelimiterType, string.Empty),
                                    AsciiHeaderRecords = GetValue(dataSourceResponse.asciiHeaderRecords, 0),
                                    AsciiQuoteCharacter = GetValue(dataSourceResponse.asciiQuoteCharacter, string.Empty),
                                    AsciiThousandSeparator = GetValue(dataSourceResponse.asciiThousandSeparator, string.Empty),
                                    Query = GetValue(dataSourceResponse.query, string.Empty),
                                    UserName = GetValue(dataSourceResponse.userName, string.Empty),
                                    Password = GetValue(dataSourceResponse.password, string.Empty)
                                };

                            }

                            // Along with the parsed pieces, Process also receives the raw JSON
                            // token and the task's Connection.
                            parseResult.Add(new Process(Connection,
                                processObject,
                                parameters,
                                variables,
                                variablesUIData,
                                dataSource));
                        }

                        // The result is assigned only after every process has parsed. An exception
                        // partway through the loop therefore leaves ParsedResponseValue unchanged.
                        ParsedResponseValue = parseResult;
                    }
                    else
                    {
                        ParsedResponseValue = new List<Process>(0);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is stored rather than rethrown, so callers must check
                    // ResponseParseException after parsing.
                    ResponseParseException = ex;
                }
                finally
                {
                    // Runs on both success and failure, so the raw response content is released
                    // either way.
                    ClearResponseCache();
                }
            }

            ResponseParsingIsComplete = true;
        }

        /// <summary>
        /// Returns the default when the property is missing. For example, a data source with no
        /// asciiHeaderRecords key gives 0. A present property gives the underlying value of its
        /// JSON token.
        /// </summary>
        private object GetValue(dynamic property, object defaultValue)
        {
            return property != null ? property.Value : defaultValue;
        }

        /// <summary>
        /// Only the flag and the result are reset. Any earlier ResponseParseException stays in
        /// place.
        /// </summary>
        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }

        #endregion
    }
}
