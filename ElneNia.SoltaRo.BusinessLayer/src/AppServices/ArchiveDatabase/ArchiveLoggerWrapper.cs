/*
 * Lets code hold one logger now and attach the archive logger later. Until SetInnerLogger supplies
 * one, ILogger calls go to the fallback logger and the archive and HAR calls do nothing. After
 * binding, ILogger and archive calls go to the inner logger, and HAR calls go to it only if it
 * also implements IHarLogger.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.HttpRecorder.Logging;
using ElneNia.HttpRecorder.Repositories.HAR;
using System;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase
{
    /// <summary>
    /// Creates an intermediary to allow late-binding a logger for generating archive logs
    /// </summary>
    public class ArchiveLoggerWrapper : IArchiveLogger, IHarLogger
    {
        private readonly ILogger _logger;
        private IArchiveLogger? _archiveLogger;
        private IHarLogger? _harLogger;

        public ArchiveLoggerWrapper(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The two casts are independent, so an inner logger implementing only one interface
        /// enables only that side; null, or a logger with neither interface, reverts to the
        /// fallback.
        /// </summary>
        public void SetInnerLogger(ILogger? logger)
        {
            _archiveLogger = logger as IArchiveLogger;
            _harLogger = logger as IHarLogger;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The fallback receives ILogger calls only while no archive logger is bound.
            ILogger? logger = _archiveLogger ?? _logger;

            logger.Log(logLevel, eventId, state, exception, formatter);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            ILogger? logger = _archiveLogger ?? _logger;

            return logger.IsEnabled(logLevel);
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            ILogger? logger = _archiveLogger ?? _logger;

            return logger.BeginScope(state);
        }

        public void LogItemDebug(string name, object data)
        {
            _archiveLogger?.LogItemDebug(name, data);
        }

        public void LogItem(string subpath, string name, object data, bool overwrite = false)
        {
            _archiveLogger?.LogItem(subpath, name, data, overwrite);
        }

        /// <summary>
        /// Returns at once when nothing is bound.
        /// </summary>
        public async Task FlushLog(int secondsToWait = 20)
        {
            if (_archiveLogger != null)
                await _archiveLogger.FlushLog(secondsToWait);
        }

        public void LogHarArchive(string loggerName, HttpArchive archive)
        {
            _harLogger?.LogHarArchive(loggerName, archive);
        }
    }
}
