/*
 * Connection test overload that also takes the user to impersonate, besides the logger and HAR
 * logging factory.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections
{
    public interface IDatasourceConnectionCanImpersonate
    {
        Task TestConnection(ILogger logger, ICWHarLoggingFactory harLoggingFactory, string impersonateAsUser);
    }
}
