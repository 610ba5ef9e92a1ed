using System.Net.Http;

namespace ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;

/// <summary>
/// Makes the message handlers through which datasource connections send their requests, so the
/// host can record them (HAR logging) under LoggerName; the handler given does the sending.
/// </summary>
public interface ICWHarLoggingFactory
{
	string LoggerName { get; set; }

	DelegatingHandler GetDelegatingHandler(HttpClientHandler handler = null);
}
