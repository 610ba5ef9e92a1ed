/*
 * Declares a read-write connection contract without direct SqlClient types. Queries return either
 * a DataTable or an affected-row count, with an optional list of values, and it shares the keyed
 * update-or-upsert signature with ISQLStoredConnection.
 */
using System.Data;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections
{
    public interface ISQLStoredConnectionRw : Common.Plugin.Datasource.Connections.IDatasourceConnection, ElneNia.SoltaRo.Plugin.Common.Utils.Serialization.ISerializableType
    {

        public DataTable Connect(string query, List<object> values = null);
        public int ExecuteNonQuery(string query, List<object> values = null);
        public void ExecuteUpdateCommand(string table, string idColumnName, object idColumnValue, List<string> columns, List<object> values, bool upsert);
    }
}
