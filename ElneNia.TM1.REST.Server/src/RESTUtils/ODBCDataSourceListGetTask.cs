/*
 * Reads the ODBC data source list from a JSON response into ODBCDataSource objects, each bound to
 * the task's Connection with a name and a description, hiding the base task's result members.
 * Unlike the other tasks, it has no 404 branch: a failed validation only sets the completion flag.
 * The response cache is cleared after every parse attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using ElneNia.TM1.REST.Server.DataSources;
using ElneNia.TM1.REST.Server.RESTResponse;
using ElneNia.Toolkit.Extensions;
using ElneNia.Toolkit.Utils;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class ODBCDataSourceListGetTask : RESTGetTaskBase, IResponseParseable<List<ODBCDataSource>>, IHasResponseParseException
    {
        #region Properties

        public new List<ODBCDataSource> ParsedResponseValue { get; private set; }

        public new bool ResponseParsingIsComplete { get; private set; }

        public new Exception ResponseParseException { get; private set; }

        #endregion Properties

        #region Override Methods

        public new void ParseResponse()
        {
            // Validate response
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try
                {
                    JObject responseData = JObject.Parse(ResponseContent);

                    // Parse the returned data sources if there are any
                    if (responseData[@"value"].HasValues)
                    {
                        JEnumerable<JToken> dataSources = responseData[@"value"].Children();

                        List<ODBCDataSource> parsedDataSource = new List<ODBCDataSource>(dataSources.Count());

                        // Each JSON entry maps to one data source, in response order.
                        parsedDataSource.AddRange(dataSources.Select(chore => new ODBCDataSource(Connection,
                                                                                                   chore[@"Name"].ToStringValue(),
                                                                                                   chore[@"Description"].ToStringValue())));

                        ParsedResponseValue = parsedDataSource;
                    }
                    else // Create an empty List when there are no data sources
                    {
                        // When there are no data sources, the result is an empty list rather than
                        // null.
                        ParsedResponseValue = new List<ODBCDataSource>(0);
                    }
                }
                catch (Exception ex)
                {
                    ResponseParseException = ex;
                }
                finally
                {
                    // Runs after success and failure alike, so ClearResponseCache is called once
                    // for each parse attempt that passes validation.
                    ClearResponseCache();
                }
            }

            // Set even when validation fails, so a later call does nothing until
            // ClearResponseParsedCache is called.
            ResponseParsingIsComplete = true;
        }

        public new void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }

        #endregion
    }
}
