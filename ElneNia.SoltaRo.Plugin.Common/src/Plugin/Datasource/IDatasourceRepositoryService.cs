/*
 * Holds datasource connections, queried by type, id or name. It also holds per-connection metadata
 * stored under a name and read back typed, as text or as a stream.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource
{
    public interface IDatasourceRepositoryService
    {
        /// <summary>
        /// The event carries no data, so handlers query the connections again.
        /// </summary>
        event Action OnConnectionsChanged;

        bool HasConnections<T>() where T : IDatasourceConnection;

        List<IDatasourceConnection> GetConnections(bool enabledOnly = true);

        public List<T> GetConnections<T>(bool enabledOnly = true) where T : IDatasourceConnection;

        IDatasourceConnection AddConnection(IDatasourceConnection storedConnection);

        void Remove(string id);

        /// <summary>
        /// Only this lookup adds the class constraint; GetConnection and HasConnections accept any
        /// IDatasourceConnection type.
        /// </summary>
        T GetConnectionById<T>(string id) where T : class, IDatasourceConnection;

        /// <summary>
        /// Passing no name sends null.
        /// </summary>
        T GetConnection<T>(string name = null) where T : IDatasourceConnection;

        void DeleteMetadata(IDatasourceConnection storedConnection, string name);
        void SetMetadata(IDatasourceConnection storedConnection, string name, object data);
        T GetMetadata<T>(IDatasourceConnection storedConnection, string name);
        string GetMetadataAsText(IDatasourceConnection storedConnection, string name);
        System.IO.Stream GetMetadataAsStream(IDatasourceConnection storedConnection, string name);
    }
}
