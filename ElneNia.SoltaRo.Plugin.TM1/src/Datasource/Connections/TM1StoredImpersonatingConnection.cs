using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections
{
    /// <summary>
    /// A Planning Analytics connection whose administrator credentials may log on in the name of
    /// another user (the TM1 impersonation header). The application uses it for its user list
    /// and to act for a signed-in user.
    /// </summary>
    public class TM1StoredImpersonatingConnection : TM1StoredConnection
    {
        public override string SerializedName => "TM1StoredImpersonatingConnection";

        public Task TestConnection(ILogger logger, ICWHarLoggingFactory harLoggingFactory, string impersonateAsUser)
        {
            if (string.IsNullOrEmpty(impersonateAsUser))
                return TestConnection(logger, harLoggingFactory);

            CheckThrowValid();
            try
            {
                var server = Connect(ConnectionTypeEnum.Distribution, logger, harLoggingFactory, impersonateAsUser);
                server.GetCubeList(true);
                server.Disconnect();
            }
            catch (Exception e)
            {
                throw new Exception($"Failed to connect as '{impersonateAsUser}'.", e);
            }

            return Task.CompletedTask;
        }
    }
}
