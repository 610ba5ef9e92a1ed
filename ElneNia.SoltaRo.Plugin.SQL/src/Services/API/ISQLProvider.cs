/*
 * Declares the provider-level SQL operations: a command returning a row count, a query returning a
 * DataTable, and the keyed update-or-upsert whose arguments match those RWSQLUPDATEFormula passes
 * to ExecuteUpdateCommand.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;

namespace ElneNia.SoltaRo.Plugin.SQL.Services.API
{
    public interface ISQLProvider
    {
        int ExecuteNonQuery(string query, List<object>? values = null);
        DataTable ExecuteSQLQuery(string insertQuery, List<object>? values = null);
        void ExecuteUpdateCommand(string table, string idColumnName, object idColumnValue, List<string> columns, List<object> values, bool upsert);
    }
}
