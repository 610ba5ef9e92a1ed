/*
 * Builds IServer instances, either from a ready connection configuration or from an admin host
 * entry that it first turns into a ServerConnectionConfiguration. A missing logger becomes
 * NullLogger.Instance.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.TM1.REST.AdminHost;

namespace ElneNia.TM1.REST.Server;

public static class ServerFactory
{
    public static IServer GetServer(IServerConnectionConfiguration connectionConfiguration,
        ILogger? logger = null) =>
        new ElneNia.TM1.REST.Server.Server(connectionConfiguration, logger ?? NullLogger.Instance);
    
    public static IServer GetServer(IAdminServerEntry configuration, bool useIpV6=false, bool acceptAllCerts=false,
        ILogger? logger = null)
    {
        // A null entry still yields a Server, created with a null configuration.
        if (configuration == null)
        {
            return new ElneNia.TM1.REST.Server.Server(null, logger ?? NullLogger.Instance);
        }
        
        // The IPv6 address is used only when useIpV6 is true and IpAddressV6 is non-blank;
        // otherwise IpAddress is used, falling back to IpAddressV6 when IpAddress is null.
        ServerConnectionConfiguration connectionConfiguration = new(configuration.Name, configuration.RequiresSsl)
        {
            Address = !String.IsNullOrWhiteSpace(configuration.IpAddressV6) & useIpV6
                ? configuration.IpAddressV6
                : (configuration.IpAddress ?? configuration.IpAddressV6),
            BasePath = "/api/v1/",
            RestPortNumber = configuration.RestPortNumber,
            NonRestServerPortNumber = configuration.NonRestServerPortNumber,
            NonRestClientPortNumber = configuration.NonRestClientPortNumber,
            UseIpV6 = useIpV6,
            UseCompression = false,
            AcceptAllCertificates = acceptAllCerts
        };

        return new ElneNia.TM1.REST.Server.Server(connectionConfiguration, logger ?? NullLogger.Instance);
    }
}
