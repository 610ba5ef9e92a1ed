using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;

/// <summary>
/// Pool of cube connections keyed by stored connection and optional impersonated user.
/// </summary>
public interface IOLAPServerService
{
    // check for connection by id
    bool ServerConnectionExists(IDatasourceConnection connection, string impersonateAsUser = null);
    // get cube connection
    IOLAPServerConnection GetServerConnection(IDatasourceConnection connection, string impersonateAsUser = null);
    // remove cube connection
    void RemoveServerConnection(IDatasourceConnection connection, string impersonateAsUser = null);
}
