using System.Reflection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.V4.Database;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.SQL.Services.API.Exceptions;
using Microsoft.Data.SqlClient;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Tests;

public class SqlUpgradeTests
{
    // Hands the upgrade the configured SQL connection; the older database is read only through it.
    public class SqlOnlyDataService : DispatchProxy
    {
        public SqlNativeStoredConnection Connection;

        protected override object Invoke(MethodInfo method, object[] args) =>
            method.Name == nameof(ISoltaRoDataService.GetSqlConnection) ? Connection : throw new NotSupportedException(method.Name);
    }

    [Fact]
    public async Task The_older_database_is_read_over_the_configured_sql_connection()
    {
        var dataService = DispatchProxy.Create<ISoltaRoDataService, SqlOnlyDataService>();
        var connection = ((SqlOnlyDataService)(object)dataService).Connection = new SqlNativeStoredConnection();
        var service = new DatabaseUpgradeService(null, null, dataService);

        // No connection string: the restore stops before any query runs.
        await Assert.ThrowsAsync<SqlNotConnectedException>(service.Restore);

        // No server on this loopback port: the schema version query reaches the connection's open.
        connection.ConnectionString = "Server=tcp:127.0.0.1,1;Connect Timeout=1;ConnectRetryCount=0;Encrypt=false";
        await Assert.ThrowsAsync<SqlException>(service.Restore);
    }
}
