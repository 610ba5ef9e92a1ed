/*
 * Runs SQL Server statements over one SqlConnection that Initialize opens from the entity's
 * connection string and Close shuts. A failed open is logged and leaves the connection null rather
 * than throwing. Every command uses the shared CommandTimeout and binds caller values as
 * parameters in list order. ExecuteUpdateCommand updates one row by key and, when asked, inserts
 * it if no row matched.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using System.Data;
using ElneNia.SoltaRo.Plugin.SQL.Plugin;
using ElneNia.Utils.Core.Encryption;
using ElneNia.Utils.Static.Logging;
using Microsoft.Data.SqlClient;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections
{
    public partial class SqlNativeStoredConnection : BaseDatasourceConnection<SqlNativeStoredConnection.Entity>, ISQLStoredConnectionRw
    {
        public SqlNativeStoredConnection()
        {
        }
        public override async Task Initialize()
        {
            try
            {
                this._connection = new SqlConnection(this.Entity.ConnectionString);
                await this._connection.OpenAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                _logger.LogError(e.StackTrace);
                Console.WriteLine(e.StackTrace);
                this._connection = null;
            }
        }

        public override async Task Close()
        {
            // This null check lets Close run after an Initialize whose open failed.
            if(_connection != null)
                await this._connection.CloseAsync();
        }

        public int ExecuteNonQuery(string query, List<object> values = null)
        {
            SqlCommand command = ((SqlConnection)this._connection).CreateCommand();
            command.CommandTimeout = CommandTimeout;
            // A null or empty query leaves CommandText as the newly created command has it.
            if (!string.IsNullOrEmpty(query))
            {
                command.CommandText = query;
            }
            // Each value becomes an unnamed parameter appended in list order; a null list adds
            // none.
            values?.ForEach(value =>
            {
                SqlParameter param = new SqlParameter();
                param.Value = value;
                command.Parameters.Add(param);
            });
            return command.ExecuteNonQuery();
        }
        public DataTable Connect(string query, List<object> values = null)
        {
            SqlCommand command = ((SqlConnection)this._connection).CreateCommand();
            command.CommandTimeout = CommandTimeout;
            DataTable results = new DataTable();
            if (!string.IsNullOrEmpty(query))
            {
                command.CommandText = query;
            }
            values?.ForEach(value =>
           {
               SqlParameter param = new SqlParameter();
               param.Value = value;
               command.Parameters.Add(param);
           });
            try
            {
                using (var reader = command.ExecuteReader())
                {
                    results.Load(reader);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return results;
        }

        public void ExecuteUpdateCommand(string table, string idColumnName, object idColumnValue, List<string> columns, List<object> values, bool upsert)
        {
            using(SqlCommand command = ((SqlConnection)this._connection).CreateCommand())
            {
                command.CommandTimeout = CommandTimeout;
                int i = 0;
                // With no columns nothing is sent, whatever upsert says.
                if (columns.Any())
                {
                    List<SqlParameter> parameters = new List<SqlParameter>();
                    // The counter i numbers the placeholders as string.Join enumerates them:
                    // columns [A,B] with key column Id give "update T set A=@0,B=@1 where Id =
                    // @id", and values[0] and values[1] bind to @0 and @1, so values must line up
                    // with columns.
                    command.CommandText = $@"update {table} set {string.Join(",", columns.Select(x => $@"{x}=@{i++}"))} where {idColumnName} = @id";
                    int index = 0;
                    values.ForEach(value => parameters.Add(new SqlParameter(){ParameterName = $@"@{index++}", Value = value }));
                    parameters.Add(new SqlParameter(){ParameterName = "@id", Value = idColumnValue });
                    command.Parameters.AddRange(parameters.ToArray());

                    int results = command.ExecuteNonQuery();
                    // Zero updated rows means no row has that key; only then, and only with
                    // upsert, is an insert tried.
                    if(results == 0 && upsert)
                    {
                        // i must restart at 0 because building the update text advanced it. The
                        // insert reuses the bound @0, @1… parameters and does not reference @id,
                        // so the key is written only if its column is among columns.
                        i = 0;
                        command.CommandText = $@"insert into {table} ({string.Join(", ",columns)}) values({string.Join(", ", columns.Select(x => $@"@{i++}"))})";
                        command.ExecuteNonQuery();
                    }
                }
            };
        }

        public DataTable ExecuteSQLQuery(string query, List<object> values = null)=>
            Connect(query, values);
    }
}
