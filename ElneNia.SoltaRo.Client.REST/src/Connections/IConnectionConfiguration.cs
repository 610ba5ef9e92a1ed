/*
 * Connection settings contract: host, path, port and transport options, a change event for live
 * connections, and GetServerUrl to combine the URL-forming values into one base URL.
 */
using System;

namespace ElneNia.SoltaRo.Client.REST.Connections
{
    public interface IConnectionConfiguration
    {
        bool AcceptAllCertificates { get; set; }

        bool UseCompression { get; set; }

        bool UseSsl { get; set; }

        bool UseIpV6 { get; set; }

        string Address { get; set; }

        string BasePath { get; set; }

        string ContentType { get; set; }

        bool KeepAlive { get; set; }

        uint PortNumber { get; set; }

        uint RequestTimeout { get; set; }

        uint ConcurrentRequestLimit { get; set; }

        bool UseCookies { get; set; }

        event EventHandler ConfigurationChanged;

        string GetServerUrl();
    }
}
