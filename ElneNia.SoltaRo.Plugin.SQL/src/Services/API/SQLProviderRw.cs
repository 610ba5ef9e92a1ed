/*
 * Thin wrapper over a stored SQL connection that adds retries to queries. Non-queries and updates
 * pass straight through without retries.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using System.Data;

namespace ElneNia.SoltaRo.Plugin.SQL.Services.API
{
    public class SQLProviderRw : ISQLProviderRw
    {
        private readonly ISQLStoredConnectionRw _storedConnection;
        public SQLProviderRw(ISQLStoredConnectionRw storedConnection)
        {
            _storedConnection = storedConnection;
        }
        public int ExecuteNonQuery(string query, List<object> values = null)=>
            _storedConnection.ExecuteNonQuery(query, values);

        public DataTable ExecuteSQLQuery(string query, List<object> values = null)
        {
            // Decremented before each attempt, so at most five attempts are made. Four failures
            // containing "08004" each wait one second, and the fifth failure is rethrown.
            int retries = 5;
            while (true)
            {
                retries--;
                try
                {
                    return _storedConnection.Connect(query, values);
                }
                catch (Exception e)
                {
                    if (retries <= 0)
                        throw;
                    else if (e.Message.Contains("08004"))
                    {
                        // Thread.Sleep blocks the calling thread for each wait, up to about four
                        // seconds in all.
                        Thread.Sleep(1000);
                        continue;
                    }
                    throw;
                }
            }
        }

        public void ExecuteUpdateCommand(string table, string idColumnName, object idColumnValue, List<string> columns, List<object> values, bool upsert) =>
            _storedConnection.ExecuteUpdateCommand(table, idColumnName, idColumnValue, columns, values, upsert);
    }
}
