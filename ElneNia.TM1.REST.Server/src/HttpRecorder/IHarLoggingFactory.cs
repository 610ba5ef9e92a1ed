using System.Net.Http;

namespace ElneNia.HttpRecorder.Factories;

/// <summary>
///     Makes the message handler through which a connection sends its requests, so that a host can
///     record them (HAR logging); the handler given is the inner one that does the sending.
/// </summary>
public interface IHarLoggingFactory
{
    string LoggerName { get; set; }

    DelegatingHandler GetDelegatingHandler(HttpClientHandler handler = null);
}
