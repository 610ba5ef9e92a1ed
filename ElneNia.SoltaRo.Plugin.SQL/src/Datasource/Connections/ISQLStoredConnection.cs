/*
 * Declares the contract for a stored SQL Server connection. It offers raw SqlClient access for
 * building parameterized commands, an asynchronous single-value query, and the keyed
 * update-or-upsert that takes the same table, key and column/value lists parsed by
 * RWSQLUPDATEFormula.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections
{
    public interface ISQLStoredConnection : Common.Plugin.Datasource.Connections.IDatasourceConnection, ElneNia.SoltaRo.Plugin.Common.Utils.Serialization.ISerializableType
    {
        public Task<object> ExecuteScalarQueryAsync(string query);
        public SqlConnection GetSqlConnection();
        public SqlCommand GetSqlCommandForQuery(SqlConnection connection, string query, List<SqlParameter> parameters = null);

        public void ExecuteUpdateCommand(string table, string idColumnName, object idColumnValue, List<string> columns, List<object> values, bool upsert);
    }
}
