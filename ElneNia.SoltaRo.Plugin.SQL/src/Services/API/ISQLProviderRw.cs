/*
 * Declares the same three operations with identical signatures to ISQLProvider, as a separate
 * interface that a type can implement on its own.
 */
using System.Collections.Generic;
using System.Data;

namespace ElneNia.SoltaRo.Plugin.SQL.Services.API
{
    public interface ISQLProviderRw
    {
        int ExecuteNonQuery(string query, List<object>? values = null);
        DataTable ExecuteSQLQuery(string insertQuery, List<object>? values = null);
        void ExecuteUpdateCommand(string table, string idColumnName, object idColumnValue, List<string> columns, List<object> values, bool upsert);
    }
}
