/*
 * Contract for a stored SQL connection: queries that return a DataTable, statements that return an
 * affected-row count, and an update by id with an optional insert fallback.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.SQL.Plugin;
using System.Data;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections
{
    public interface ISQLStoredConnectionRw : IDatasourceConnection
    {
        int ExecuteNonQuery(string query, List<object> values = null);
        DataTable Connect(string query, List<object> values = null);
        /// <summary>
        /// With upsert set, an insert follows when the update changes no row.
        /// </summary>
        void ExecuteUpdateCommand(string table, string idColumnName, object idColumnValue, List<string> columns, List<object> values, bool upsert);
        DataTable ExecuteSQLQuery(string query, List<object> values = null);
    }
}
