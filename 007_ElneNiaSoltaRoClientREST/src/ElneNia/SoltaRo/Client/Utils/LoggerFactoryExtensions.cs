using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace ElneNia.SoltaRo.Client.Utils
{
    /// <summary>
    /// The ILoggerFactory.AddNLog() form that current NLog.Extensions.Logging no longer has (it now
    /// extends ILoggingBuilder): adds the NLog provider to the factory.
    /// </summary>
    public static class LoggerFactoryExtensions
    {
        public static ILoggerFactory AddNLog(this ILoggerFactory factory)
        {
            factory.AddProvider(new NLogLoggerProvider());
            return factory;
        }
    }
}
