/*
 * Manages one lazily opened SQL Server connection whose settings come from a stored datasource
 * entry named by SqlConnectionId. GetServerStatus and GetConnection both go through
 * TestConnection, which opens a new connection from the stored settings when there is none or the
 * current one is Closed. GetStoredServerConnection finds that entry in the repository, or adds a
 * default local entry if it is absent. Failures are logged and rethrown as connection exceptions,
 * except in GetServerStatus, which returns false instead. Dispose closes an open connection, once.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.SQL.Services.API.Exceptions;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Linq;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS.SqlServer
{
    public class SqlServerService : IRelationalServerService
    {
        /// <summary>
        /// Friendly name used both to find the stored entry and to name a newly created default
        /// one, so changing it makes lookups miss existing entries.
        /// </summary>
        public static string SqlConnectionId = "SQL Server";
        private bool _disposed;
        private readonly ILogger _logger;
        private SqlConnection? _connection;
        private readonly IDatasourceRepositoryService _datasourceRepositoryService;

        public SqlServerService(IDatasourceRepositoryService datasourceRepositoryService, ILogger<IRelationalServerService>? logger = null)
        {
            _datasourceRepositoryService = datasourceRepositoryService;
            _logger = LogUtils.GetLoggerOrDefault(logger);
            _logger.LogConstruction(this);
        }

        /// <summary>
        /// Each read repeats the repository lookup and may add the default entry.
        /// </summary>
        public string ConnectionString => GetStoredServerConnection().ConnectionString;

        public bool GetServerStatus()
        {
            try
            {
                TestConnection();
                // TestConnection either sets _connection or throws, so this is true for any state
                // other than Closed, such as Connecting or Broken.
                return _connection?.State is not System.Data.ConnectionState.Closed;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "The relational database settings or the current connection are not valid.");
                return false;
            }
        }

        public object GetConnection()
        {
            TestConnection();
            // Non-null here because TestConnection assigned it or threw.
            return _connection!;
        }

        private void TestConnection()
        {
            try
            {
                // Only a missing or Closed connection is replaced; a connection in any other state
                // is kept as it is.
                if (_connection == null || _connection.State == System.Data.ConnectionState.Closed)
                {
                    var sqlconnection = GetStoredServerConnection();
                    _connection = sqlconnection.GetSqlConnection();
                    _connection.Open();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SQL Server connection test failed.");
                // Any failure here, including the SqlNotConnectedException from
                // GetStoredServerConnection, is wrapped in this exception type.
                throw new SQLServerConnectionFailedException(ex);
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        private SqlNativeStoredConnection GetStoredServerConnection()
        {
            SqlNativeStoredConnection? sqlConnectionInfo = null;

            //get or create our connection info that defines how to connect to SQL Server
            try
            {
                if (_datasourceRepositoryService.HasConnections<SqlNativeStoredConnection>())
                {
                    // Takes the first entry whose FriendlyName equals SqlConnectionId exactly.
                    sqlConnectionInfo = _datasourceRepositoryService.GetConnections<SqlNativeStoredConnection>(true).FirstOrDefault(x => SqlConnectionId == x.FriendlyName);
                }
                if (sqlConnectionInfo == null)
                {
                    //Instantiate a new default connection info
                    sqlConnectionInfo = new()
                    {
                        Id = Guid.NewGuid().ToString(),
                        FriendlyName = SqlConnectionId,
                        ConnectionString = "Server=localhost;Database=SoltaRo;Trusted_Connection=True;Encrypt=True;TrustServerCertificate=True",
                        Enabled = true
                    };

                    // Saving the default means later calls find it instead of creating another
                    // entry with a new Id.
                    _datasourceRepositoryService.AddConnection(sqlConnectionInfo);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"'{SqlConnectionId}' cannot be accessed or created. Aborting.");
                // Only the log keeps the original exception; the thrown one does not carry it.
                throw new SqlNotConnectedException();
            }

            return sqlConnectionInfo;
        }

        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing, and only an Open connection is
            // closed.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    if (_connection != null && _connection.State is System.Data.ConnectionState.Open)
                    {
                        _connection.Close();
                    }
                }
                _disposed = true;
            }
        }
    }
}
