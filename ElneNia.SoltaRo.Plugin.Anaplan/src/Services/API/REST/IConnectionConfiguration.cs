/*
 * Holds mutable connection settings and raises ConfigurationChanged. Port, timeout and concurrency
 * limit are unsigned, so none of them can be negative. GetServerUrl returns the server URL as a
 * string.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST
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
