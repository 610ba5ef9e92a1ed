/*
 * Builds an IServer either from connection settings or from an admin host server entry.
 */
using ElneNia.TM1.REST.AdminHost;

namespace ElneNia.TM1.REST.Server;

/// <summary>
///     Creates server objects.
/// </summary>
public interface IServerFactory
{
    IServer GetServer(IServerConnectionConfiguration connectionConfiguration);
    IServer GetServer(IAdminServerEntry configuration);
}
