using ElneNia.HttpRecorder.Factories;

namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The settings used to connect to a server.
/// </summary>
public interface IServerConnectionConfiguration
{
    /// <summary>
    /// Setting any member is expected to raise ConfigurationChanged, so a live server can react to
    /// the new settings.
    /// </summary>
    bool AcceptAllCertificates { get; set; }
    bool UseCompression { get; set; }
    string SessionContext { get; set; }
    bool UseSsl { get; set; }
    bool UseIpV6 { get; set; }
    string Address { get; set; }
    string Name { get; }
    string BasePath { get; set; }
    /// <summary>
    /// Port numbers are nullable so that an unset port can be told apart from port zero.
    /// </summary>
    uint? NonRestServerPortNumber { get; set; }
    uint? NonRestClientPortNumber { get; set; }
    uint? RestPortNumber { get; set; }
    /// <summary>
    /// A null timeout or request limit means no value has been given here.
    /// </summary>
    double? RequestTimeout { get; set; }
    uint? ConcurrentRequestLimit { get; set; }
    /// <summary>
    /// HAR logging records the HTTP traffic made through this configuration.
    /// </summary>
    IHarLoggingFactory HarLoggingFactory { get; set; }

    /// <summary>
    ///     Event that is fired whenever the configuration changes.
    /// </summary>
    event EventHandler ConfigurationChanged;

    /// <summary>
    ///     Event that is fired whenever the session context changes.
    /// </summary>
    event EventHandler SessionContextChanged;
}
