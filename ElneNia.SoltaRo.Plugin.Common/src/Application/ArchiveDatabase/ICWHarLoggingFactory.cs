using ElneNia.HttpRecorder.Factories;

namespace ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;

/// <summary>
/// Makes the message handlers through which datasource connections send their requests, so the
/// host can record them (HAR logging) under LoggerName; the handler given does the sending.
/// The TM1 client takes it as its own IHarLoggingFactory.
/// </summary>
public interface ICWHarLoggingFactory : IHarLoggingFactory
{
}
